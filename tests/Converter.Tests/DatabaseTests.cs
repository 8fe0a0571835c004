/*
 * Checks code that writes into the temporary database of the server that StandInServer starts: the
 * 1C and plain XML imports, database and journal creation, CREATE_VARIABLE scripts, the journal
 * view models and table dropping. Each test reads results back through Select or Execute, and each
 * of those opens its own connection to server.TempDb. The database lives for the whole collection
 * and no test drops what it creates, so a name created with CREATE TABLE here can't be reused by
 * another test in the collection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Threading;
using Converter.Common;
using Converter.Common.Definitions;
using Converter.Common.Definitions.Actions;
using Converter.Configuration;
using Converter.Import;
using Converter.ViewModels;
using Xunit;

namespace Converter.Tests
{
    /// <summary>
    /// Work that writes to the temporary database, on the SQL Server stand-in.
    /// </summary>
    [Collection("StandIn")]
    public class DatabaseTests
    {
        /// <summary>
        /// One server is shared by every class in the StandIn collection; xUnit passes it in
        /// through StandInCollection's ICollectionFixture.
        /// </summary>
        private readonly StandInServer server;

        public DatabaseTests(StandInServer server)
        {
            this.server = server;
            // xUnit builds a new instance per test, so every test here starts with Config pointing
            // at the temp database, whatever another class set before.
            Config.Instance.TempDbConnectionString = server.TempDb;
        }

        /// <summary>
        /// SqlDataAdapter.Fill opens and closes a closed connection on its own, so no Open is
        /// needed here, unlike in Execute.
        /// </summary>
        private DataTable Select(string sql)
        {
            var table = new DataTable();
            using (var connection = new SqlConnection(this.server.TempDb))
            {
                new SqlDataAdapter(sql, connection).Fill(table);
            }

            return table;
        }

        private void Execute(string sql)
        {
            using (var connection = new SqlConnection(this.server.TempDb))
            {
                connection.Open();
                new SqlCommand(sql, connection).ExecuteNonQuery();
            }
        }

        [Fact]
        public void Import1SXmlCreatesTheTableAndLoadsTypedRows()
        {
            const string catalog = "CatalogObject.Номенклатура";
            var action = new ActionItem
            {
                Type = ActionTypes.Import, DataSource = DataSources.Xml1S, TableName = catalog,
                ConnectionString = TestData.Path("export1s.xml"),
                Data = new XmlProceed(TestData.Path("export1s.xml")).TablesInXml[catalog]
            };
            var culture = Thread.CurrentThread.CurrentCulture;
            // The import runs under ru-RU; the finally restores the thread's previous culture even
            // if Import throws.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("ru-RU");
            try
            {
                new Import1SXml(action).Import();
                // A second run replaces the table instead of adding rows.
                new Import1SXml(action).Import();
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }

            // The dot in the 1C table name becomes a pipe in the SQL table name:
            // CatalogObject.Номенклатура is stored as dbo.[CatalogObject|Номенклатура].
            var rows = this.Select("SELECT * FROM dbo.[CatalogObject|Номенклатура] ORDER BY Description");
            Assert.Equal(2, rows.Rows.Count);
            Assert.Equal(new[] { "Ref", "Description", "Цена", "ДатаВвода", "ДатаСписания", "Активна", "Поставщик" },
                rows.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray());
            var first = rows.Rows[0];
            Assert.Equal(new Guid("6f1c2d3e-0000-4000-8000-000000000011"), first["Ref"]);
            Assert.Equal("Стол", first["Description"]);
            // The columns are typed, not text: Цена reads back as a decimal, ДатаВвода as a
            // DateTime, and Ref and Поставщик as Guids.
            Assert.Equal(12.5m, first["Цена"]);
            Assert.Equal(new DateTime(2020, 3, 15, 10, 30, 0), first["ДатаВвода"]);
            Assert.Equal(DBNull.Value, first["ДатаСписания"]);
            Assert.Equal(true, first["Активна"]);
            Assert.Equal(new Guid("6f1c2d3e-0000-4000-8000-000000000001"), first["Поставщик"]);
            // The second row, ordered by Description, has no Цена value and stores NULL.
            Assert.Equal(DBNull.Value, rows.Rows[1]["Цена"]);
        }

        [Fact]
        public void ImportXmlLoadsThePlainXmlTable()
        {
            var dataSet = new DataSet();
            dataSet.ReadXml(TestData.Path("plain.xml"));
            var action = new ActionItem
            {
                Type = ActionTypes.Import, DataSource = DataSources.Xml, TableName = "Item",
                ConnectionString = TestData.Path("plain.xml"), Data = dataSet.Tables["Item"]
            };

            new ImportXml(action).Import();

            var rows = this.Select("SELECT Code, Name FROM dbo.[Item] ORDER BY Code");
            // DataSet.ReadXml without a schema infers string columns, so Code comes back as "1"
            // and "2" rather than as numbers.
            Assert.Equal(new[] { "1", "2" }, rows.Rows.Cast<DataRow>().Select(r => r["Code"]).ToArray());
            Assert.Equal("Стул", rows.Rows[1]["Name"]);
        }

        [Fact]
        public void CreateDbThenJournalTableEmptiesTheJournalOnEachRun()
        {
            // A separate ConverterJournal database, created here, keeps this test's journal apart
            // from the one in TempDb.
            var connectionString = this.server.ConnectionString("ConverterJournal");
            Utils.CreateDb(new SqlConnectionStringBuilder(connectionString));
            Utils.CreateJournalTable(connectionString);
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();
                new SqlCommand("INSERT INTO dbo.[__Journal] (TITLE, TEXT, TABLE_NAME, ROWS_NOT_COPIED) VALUES ('Импорт', 'ошибки', 'Item', 2)", connection).ExecuteNonQuery();
                Assert.Equal(1L, new SqlCommand("SELECT COUNT(*) FROM dbo.[__Journal]", connection).ExecuteScalar());
            }

            // Running it again on the existing table must leave the table empty, with the ID
            // column followed by the four inserted ones.
            Utils.CreateJournalTable(connectionString);

            using (var connection = new SqlConnection(connectionString))
            {
                var journal = new DataTable();
                new SqlDataAdapter("SELECT * FROM dbo.[__JOURNAL]", connection).Fill(journal);
                Assert.Empty(journal.Rows);
                Assert.Equal(new[] { "ID", "TITLE", "TEXT", "TABLE_NAME", "ROWS_NOT_COPIED" }, journal.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray());
            }
        }

        [Fact]
        public void CreateNewVariableAddsThenUpdatesAndRaisesSqlErrors()
        {
            this.Execute("CREATE TABLE dbo.[Counted] (N int NULL); INSERT INTO dbo.[Counted] VALUES (1)");
            Config.Instance.Variables.Clear();
            using (var connection = new SqlConnection(this.server.TempDb))
            {
                // The first line names the variable, which is stored as {total}; its value is the
                // query's scalar result as text.
                Config.Instance.CreateNewVariable(connection, "CREATE_VARIABLE total\r\nSELECT COUNT(*) FROM dbo.[Counted]");
                Assert.Equal("1", Assert.Single(Config.Instance.Variables, v => v.Name == "{total}").Value);

                new SqlCommand("INSERT INTO dbo.[Counted] VALUES (2)", connection).ExecuteNonQuery();
                // The same name again updates the existing {total} to 2 instead of adding a second
                // variable.
                Config.Instance.CreateNewVariable(connection, "CREATE_VARIABLE total\r\nSELECT COUNT(*) FROM dbo.[Counted]");
                Assert.Equal("2", Assert.Single(Config.Instance.Variables).Value);

                // A failing query is not swallowed; its SqlException reaches the caller.
                Assert.Throws<SqlException>(() => Config.Instance.CreateNewVariable(connection, "CREATE_VARIABLE bad\r\nSELECT COUNT(*) FROM dbo.[NoSuchTable]"));
            }
        }

        [Fact]
        public void SubJournalViewModelLoadsTheTableRows()
        {
            // In bracket quoting ]] stands for one ], so this table is named Item]s;
            // SubJournalViewModel must quote that name the same way to read it.
            this.Execute("CREATE TABLE dbo.[Item]]s] (Code nvarchar(max) NULL, Reason nvarchar(max) NULL); " +
                         "INSERT INTO dbo.[Item]]s] VALUES ('1', 'нет ссылки'); INSERT INTO dbo.[Item]]s] VALUES ('2', 'дубль')");

            var subJournal = new SubJournalViewModel("Item]s").SubJournal;

            Assert.Equal(2, subJournal.Rows.Count);
            Assert.Equal("дубль", subJournal.Rows[1]["Reason"]);
        }

        [Fact]
        public void JournalViewModelListsTheJournalAndOpensNothingWithoutASelectedRow()
        {
            // Emptying the journal first leaves the inserted row as the only one, whatever earlier
            // tests wrote.
            Utils.CreateJournalTable(this.server.TempDb);
            this.Execute("INSERT INTO dbo.[__Journal] (TITLE, TEXT, TABLE_NAME, ROWS_NOT_COPIED) VALUES ('Импорт', 'ошибки', 'Item', 2)");

            var journal = new JournalViewModel();
            // No row is selected, so the command must return without opening anything and without
            // throwing.
            journal.OpenSubJournalCommand.Execute(null);

            var row = Assert.Single(journal.Journal);
            Assert.Equal("Item", row.TableName);
            Assert.Equal("2", row.RowsNotCopied);
        }

        [Fact]
        public void DropTableIfExistDropsOnlyAnExistingTable()
        {
            this.Execute("CREATE TABLE dbo.[Old|Table] (N int NULL)");
            var builder = new SqlConnectionStringBuilder(this.server.TempDb);

            ImportBase.DropTableIfExist(builder, "Old|Table");
            // Dropping a table that does not exist must not throw.
            ImportBase.DropTableIfExist(builder, "Never|Created");

            Assert.Throws<SqlException>(() => this.Select("SELECT * FROM dbo.[Old|Table]"));
        }
    }
}
