/*
 * Tests for reading an XML export. XmlProceed maps each table name in the file to its columns and
 * their type names, and XmlDataReader walks the records of one table and returns typed values by
 * column index. A column map from XmlProceed can be passed straight to XmlDataReader, as the
 * register test does, so the reader's indexes follow the map's key order. Text that fails to
 * parse, a missing element, a blank GUID and a date before 1753 all come back as null instead of
 * raising an error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml;
using Converter.Common;
using Xunit;

namespace Converter.Tests
{
    public class XmlExportTests
    {
        /// <summary>
        /// Table names as they appear in the export and as keys of TablesInXml.
        /// </summary>
        private const string Catalog = "CatalogObject.Номенклатура";
        private const string Register = "AccountingRegisterRecordSet.Хозрасчетный";

        [Fact]
        public void TablesInXmlReadsCatalogTypesAndRegisterRecords()
        {
            var tables = new XmlProceed(TestData.Path("export1s.xml")).TablesInXml;

            // Key order is asserted exactly because reader column indexes follow it.
            Assert.Equal(new[] { "CatalogObject.Контрагенты", Catalog, Register }, tables.Keys.ToArray());
            var catalog = tables[Catalog];
            Assert.Equal(new[] { "Ref", "Description", "Цена", "ДатаВвода", "ДатаСписания", "Активна", "Поставщик" }, catalog.Keys.ToArray());
            Assert.Equal("Строка", catalog["Ref"]);
            Assert.Equal("Число", catalog["Цена"]);
            // A reference column has the referenced table's name as its type.
            Assert.Equal("CatalogObject.Контрагенты", catalog["Поставщик"]);

            var register = tables[Register];
            Assert.Equal("Строка", register["RecordRef"]);
            Assert.Equal("GUID", register["Recorder"]);
            Assert.Equal("Дата", register["Period"]);
            Assert.Equal("Булево", register["Active"]);
            Assert.Equal("Число", register["Сумма"]);
            Assert.Equal("Строка", register["КВД"]);
            // Filter yields no column, and the register's paired credit and debit fields add 22
            // columns ending in _CR or _DR.
            Assert.False(register.ContainsKey("Filter"));
            Assert.Equal(22, register.Count(column => column.Key.EndsWith("_CR") || column.Key.EndsWith("_DR")));
            Assert.Equal("GUID", register["DEP_ACC_DR"]);
        }

        [Fact]
        public void CatalogRowsGiveTypedValuesAndNullForBadText()
        {
            // A hand-made map that types Ref as GUID, although the file map gives Строка, so the
            // reader is checked against the types passed in.
            var columns = new Dictionary<string, string>
            {
                { "Ref", "GUID" }, { "Description", "Строка" }, { "Цена", "Число" }, { "ДатаВвода", "Дата" },
                { "ДатаСписания", "Дата" }, { "Активна", "Булево" }, { "Поставщик", "GUID" }
            };
            var culture = Thread.CurrentThread.CurrentCulture;
            // ru-RU uses a comma decimal separator, so 12.5 read under it shows that number
            // parsing does not follow the thread culture; the finally block restores the culture
            // for other tests.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("ru-RU");
            try
            {
                // Each reader gets its own XmlTextReader over the file, the column count and the
                // table whose records it returns.
                using (var reader = new XmlDataReader(new XmlTextReader(TestData.Path("export1s.xml")), columns.Count, Catalog, columns))
                {
                    Assert.True(reader.Read());
                    Assert.Equal(new Guid("6f1c2d3e-0000-4000-8000-000000000011"), reader.GetValue(0));
                    Assert.Equal("Стол", reader.GetValue(1));
                    Assert.Equal(12.5m, reader.GetValue(2));
                    Assert.Equal(new DateTime(2020, 3, 15, 10, 30, 0), reader.GetValue(3));
                    Assert.Null(reader.GetValue(4)); // before 1753
                    Assert.Equal(true, reader.GetValue(5));
                    Assert.Equal(new Guid("6f1c2d3e-0000-4000-8000-000000000001"), reader.GetValue(6));
                    // Index 7 is one past the seven columns and is still expected to give null.
                    Assert.Null(reader.GetValue(7));

                    Assert.True(reader.Read());
                    Assert.Null(reader.GetValue(2)); // "abc"
                    Assert.Null(reader.GetValue(3)); // missing
                    Assert.Null(reader.GetValue(5)); // "1"
                    Assert.Null(reader.GetValue(6)); // blank GUID
                    // The file has two catalog records, so a third Read returns false.
                    Assert.False(reader.Read());
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }

            // A culture with a dot decimal separator reads the same number.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            try
            {
                using (var reader = new XmlDataReader(new XmlTextReader(TestData.Path("export1s.xml")), columns.Count, Catalog, columns))
                {
                    Assert.True(reader.Read());
                    Assert.Equal(12.5m, reader.GetValue(2));
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void RegisterRecordsGiveOneRowEachWithCodesAndSubcontoFields()
        {
            // Uses the map read from the file, so positions come from IndexOf on its keys.
            var columns = new XmlProceed(TestData.Path("export1s.xml")).TablesInXml[Register];
            var names = columns.Keys.ToList();
            using (var reader = new XmlDataReader(new XmlTextReader(TestData.Path("export1s.xml")), columns.Count, Register, columns))
            {
                Assert.True(reader.Read());
                // RecordRef comes back as a type-name string, while Recorder is a GUID.
                Assert.Equal("DocumentRef.Операция", reader.GetValue(names.IndexOf("RecordRef")));
                Assert.Equal(new Guid("6f1c2d3e-0000-4000-8000-000000000101"), reader.GetValue(names.IndexOf("Recorder")));
                Assert.Equal("2", reader.GetValue(names.IndexOf("КВД")));
                Assert.Equal(new Guid("6f1c2d3e-0000-4000-8000-000000000001"), reader.GetValue(names.IndexOf("DEP_DR")));
                Assert.Equal(new Guid("6f1c2d3e-0000-4000-8000-000000000011"), reader.GetValue(names.IndexOf("NOMEN_CR")));
                // КОСГУ from a movement characteristic goes to EKR, not SGU.
                Assert.Equal(new Guid("6f1c2d3e-0000-4000-8000-000000000401"), reader.GetValue(names.IndexOf("EKR_CR")));
                // The SGU credit column stays null because the value went to EKR.
                Assert.Null(reader.GetValue(names.IndexOf("SGU_CR")));
                Assert.Null(reader.GetValue(names.IndexOf("ExtDimensionsDr")));

                Assert.True(reader.Read());
                // The second record has no reference, which gives an empty string rather than
                // null, and КВД is "0".
                Assert.Equal(string.Empty, reader.GetValue(names.IndexOf("RecordRef")));
                Assert.Equal("0", reader.GetValue(names.IndexOf("КВД")));
                // Period is read as a date with no time part.
                Assert.Equal(new DateTime(2021, 2, 28), reader.GetValue(names.IndexOf("Period")));
                Assert.Null(reader.GetValue(names.IndexOf("DEP_DR")));
                // Here the characteristic is on the debit side, and the credit EKR column stays
                // null.
                Assert.Equal(new Guid("6f1c2d3e-0000-4000-8000-000000000402"), reader.GetValue(names.IndexOf("EKR_DR")));
                Assert.Null(reader.GetValue(names.IndexOf("EKR_CR")));
                Assert.False(reader.Read());
            }
        }
    }
}
