/*
 * Reads an XML export whose elements two levels below the root are rows named after their tables,
 * builds a map from each table name to its column names and type names, then uses SQL Server
 * Management Objects to create tables and keys and SqlBulkCopy to stream the rows in. The map is
 * filled lazily by GetXmlSchema through one reader that is closed after a single pass; TablesInXml
 * and CreateTable both trigger it. CreateTable also stores the Database the key helpers use, so it
 * must run first. Dots in table names become '|' in SQL Server names and return to '.' when rows
 * are read from the XML.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Microsoft.SqlServer.Management.Smo;

namespace Converter.Common
{
    public class XmlProceed
    {
        /// <summary>
        /// Null when the one-argument constructor is used, and LoadTable opens SqlBulkCopy from it,
        /// so ProceedTable needs the other constructor.
        /// </summary>
        private readonly SqlConnectionStringBuilder connectionString;
        /// <summary>
        /// Key is the table name exactly as the XML element is named, dots kept; value maps column
        /// name to a type name, which may be a dataTypes key, "GUID", another table's name or any
        /// xsi:type text.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> tables;
        private readonly Dictionary<string, DataType> dataTypes = new Dictionary<string, DataType>();
        private readonly string xmlFileName;
        /// <summary>
        /// Single pass. After the first TablesInXml read it is closed, and later reads return the
        /// already filled map.
        /// </summary>
        private readonly XmlTextReader xmlReader;
        // В БД невозможно создать 2 внешних ключа с одинаковым именем
        private static int foreignKeysCount;
        private Database sqlDatabase;

        /// <summary>
        /// Прочитать XML-описание БД 1C,создать на диске, залить данными
        /// </summary>
        public XmlProceed(string xmlFileName, SqlConnectionStringBuilder sqlConnectionString)
        {
            this.xmlFileName = xmlFileName;
            FillDataTypes();
            xmlReader = new XmlTextReader(this.xmlFileName);
            // Without whitespace nodes GetXmlSchema sees only markup in its depth and node-type
            // checks; the null resolver keeps external resources from being fetched.
            xmlReader.WhitespaceHandling = WhitespaceHandling.None;
            xmlReader.XmlResolver = null;
            tables = new Dictionary<string, Dictionary<string, string>>();
            this.connectionString = sqlConnectionString;
        }

        /// <summary>
        /// Инициализация без строки подключения. Чтение XML-файла.
        /// </summary>
        public XmlProceed(string xmlFileName)
        {
            this.xmlFileName = xmlFileName;
            FillDataTypes();
            xmlReader = new XmlTextReader(this.xmlFileName);
            xmlReader.WhitespaceHandling = WhitespaceHandling.None;
            xmlReader.XmlResolver = null;
            tables = new Dictionary<string, Dictionary<string, string>>();
        }

        /// <summary>
        /// Each access calls GetXmlSchema: the first reads the whole file, later ones find the
        /// reader closed and only rerun AddSubcontoFields, which adds nothing new, and the same
        /// live dictionary is returned every time.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> TablesInXml
        {
            get
            {
                GetXmlSchema();
                return tables;
            }
        }

        public void ProceedTable(string tableName, int fieldCount, Dictionary<string, string> columns)
        {
            LoadTable(tableName, fieldCount, columns);
        }

        /// <summary>
        /// True only when tableName is a key of the map and that table has a column named exactly
        /// Ref.
        /// </summary>
        private bool CheckIfExistRefTable(string tableName)
        {
            if (tables.ContainsKey(tableName) && tables[tableName].ContainsKey("Ref")) return true;
            return false;
        }

        /// <summary>
        /// Создать внешний ключ в БД
        /// </summary>
        /// <param name="sourceTableName">Исходное имя таблицы</param>
        /// <param name="sourceColumnName">Исходное имя столбца</param>
        /// <param name="destinationTableName">Имя таблицы на которую нужно ссылаться</param>
        private void CreateForeignKey(string sourceTableName, string sourceColumnName, string destinationTableName,
                                     string destinationColumnName)
        {
            // SMO names use '|' where the XML uses '.', so "Catalog.Items" is looked up as
            // "Catalog|Items".
            var sourceTable = sqlDatabase.Tables[sourceTableName.Replace(".", "|")];
            var destinationTable = sqlDatabase.Tables[destinationTableName.Replace(".", "|")];

            // SQL Server requires a foreign key column to have the type of the column it
            // references, so the source column is altered to match first.
            if (sourceTable.Columns[sourceColumnName].DataType != destinationTable.Columns[destinationColumnName].DataType)
            {
                sourceTable.Columns[sourceColumnName].DataType = destinationTable.Columns[destinationColumnName].DataType;
                sourceTable.Columns[sourceColumnName].Alter();
            }

            // The counter is advanced before Create runs, so a failed Create still uses up its
            // number.
            ForeignKey fk = new ForeignKey(sourceTable, sourceColumnName + "_" + destinationColumnName + "_" + foreignKeysCount);
            ++foreignKeysCount;
            ForeignKeyColumn fkc = new ForeignKeyColumn(fk, sourceColumnName, destinationColumnName);
            fk.Columns.Add(fkc);
            fk.ReferencedTable = destinationTableName.Replace(".", "|");
            fk.Create();
        }

        /// <summary>
        /// Создать внешние ключи для столбцов с именем типа "ссылка"
        /// </summary>
        private void CreateForeignKeys()
        {
            // Run after CreatePrimaryKeys, since SQL Server only lets a foreign key reference a
            // primary key or unique column.
            foreach (var table in tables)
            {
                foreach (var column in table.Value)
                {
                    // A column qualifies when its original type name contains a dot and names a
                    // table with a Ref column; e.g. a column typed "Catalog.Items" gets a key to
                    // Catalog|Items.Ref.
                    if (column.Value.Contains('.') && CheckIfExistRefTable(column.Value))
                        CreateForeignKey(table.Key, column.Key, column.Value, "Ref");
                }
            }
        }

        /// <summary>
        /// Создать первичные ключи для столбцов с именем Ref
        /// </summary>
        private void CreatePrimaryKeys()
        {
            foreach (var table in tables)
            {
                if (table.Value.ContainsKey("Ref"))
                {
                    // The key is named after the SQL table plus _PK, e.g. Catalog|Items_PK; Create
                    // fails if the table already holds duplicate or null Ref values.
                    Index ind = new Index(sqlDatabase.Tables[table.Key.Replace(".", "|")], table.Key.Replace(".", "|") + "_PK");
                    ind.IndexKeyType = IndexKeyType.DriPrimaryKey;
                    IndexedColumn ic = new IndexedColumn(ind, "Ref");
                    ind.IndexedColumns.Add(ic);
                    ind.Create();
                }
            }
        }

        /// <summary>
        /// Создать таблицу в БД: столбцы в порядке описания, типы по dataTypes, ссылки как GUID
        /// </summary>
        /// <param name="database">БД, в которой создаётся таблица</param>
        /// <param name="tableName">Имя таблицы в XML</param>
        /// <param name="columns">Столбцы и их типы</param>
        public void CreateTable(Database database, string tableName, Dictionary<string, string> columns)
        {
            // The file's schema is read first, so columns typed as another table are known.
            GetXmlSchema();
            sqlDatabase = database;
            // '.' becomes '|' here, the same replacement LoadTable and the key helpers apply when
            // they address this table.
            var table = new Table(sqlDatabase, tableName.Replace(".", "|"));
            // The converted copy is used, so Ref and any column whose type names a table in the
            // map arrive as "GUID".
            foreach (var column in TableWithConvertedFields(columns))
            {
                var sqlColumn = new Column(table, column.Key);
                // A dataTypes key gets its mapped type, "GUID" becomes uniqueidentifier, and any
                // other type text becomes nvarchar(max); e.g. "Булево" → bit, "Дата" → datetime.
                if (dataTypes.ContainsKey(column.Value))
                    sqlColumn.DataType = dataTypes[column.Value];
                else if (column.Value == "GUID")
                    sqlColumn.DataType = DataType.UniqueIdentifier;
                else
                    sqlColumn.DataType = DataType.NVarCharMax;
                table.Columns.Add(sqlColumn);
            }
            table.Create();
        }

        /// <summary>
        /// Заполнить массив данных XML = типы данных MS SQL
        /// </summary>
        private void FillDataTypes()
        {
            // Keys must equal, character for character, the type names ParseRow assigns to
            // register fields and uses as its default.
            dataTypes.Add("Строка", DataType.NVarCharMax);
            dataTypes.Add("Булево", DataType.Bit);
            // SMO's Numeric takes scale first, so this is numeric(38, 4): 38 digits in total, 4
            // after the point.
            dataTypes.Add("Число", DataType.Numeric(4, 38));
            dataTypes.Add("Дата", DataType.DateTime);
        }

        private void GetXmlSchema()
        {
            // Ends at end of file or once the reader is closed, which makes every call after the
            // first skip straight to AddSubcontoFields.
            while (xmlReader.ReadState != ReadState.Closed && !xmlReader.EOF)
            {
                // ReadFrom consumes the whole element and leaves the reader on the node after it,
                // so this branch must not also call Read or the next sibling row would be skipped.
                if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Depth == 2)
                {
                    ParseRow(XNode.ReadFrom(xmlReader) as XElement);
                }
                else xmlReader.Read();
            }
            // The file is read once; closing the reader releases it.
            xmlReader.Close();
            // Runs after all rows are parsed, so every register table found in the file gets the
            // extra columns.
            AddSubcontoFields();
        }

        /// <summary>
        /// Добавить поля субконто
        /// </summary>
        private void AddSubcontoFields()
        {
            foreach (var table in tables)
            {
                // Each table whose name contains "RegisterRecordSet" gets 22 GUID columns, eleven
                // names each with _CR and _DR; a column already present keeps its type, so
                // repeated calls change nothing.
                if (table.Key.Contains("RegisterRecordSet"))
                {
                    if (!table.Value.ContainsKey("INV_CR")) table.Value.Add("INV_CR", "GUID");
                    if (!table.Value.ContainsKey("INV_DR")) table.Value.Add("INV_DR", "GUID");
                    if (!table.Value.ContainsKey("NOMEN_CR")) table.Value.Add("NOMEN_CR", "GUID");
                    if (!table.Value.ContainsKey("NOMEN_DR")) table.Value.Add("NOMEN_DR", "GUID");
                    if (!table.Value.ContainsKey("ND_CR")) table.Value.Add("ND_CR", "GUID");
                    if (!table.Value.ContainsKey("ND_DR")) table.Value.Add("ND_DR", "GUID");
                    if (!table.Value.ContainsKey("AP1_CR")) table.Value.Add("AP1_CR", "GUID");
                    if (!table.Value.ContainsKey("AP1_DR")) table.Value.Add("AP1_DR", "GUID");
                    if (!table.Value.ContainsKey("DEP_CR")) table.Value.Add("DEP_CR", "GUID");
                    if (!table.Value.ContainsKey("DEP_DR")) table.Value.Add("DEP_DR", "GUID");
                    if (!table.Value.ContainsKey("SGU_CR")) table.Value.Add("SGU_CR", "GUID");
                    if (!table.Value.ContainsKey("SGU_DR")) table.Value.Add("SGU_DR", "GUID");
                    if (!table.Value.ContainsKey("EMP_CR")) table.Value.Add("EMP_CR", "GUID");
                    if (!table.Value.ContainsKey("EMP_DR")) table.Value.Add("EMP_DR", "GUID");
                    if (!table.Value.ContainsKey("AP2_CR")) table.Value.Add("AP2_CR", "GUID");
                    if (!table.Value.ContainsKey("AP2_DR")) table.Value.Add("AP2_DR", "GUID");
                    if (!table.Value.ContainsKey("BSO_CR")) table.Value.Add("BSO_CR", "GUID");
                    if (!table.Value.ContainsKey("BSO_DR")) table.Value.Add("BSO_DR", "GUID");
                    if (!table.Value.ContainsKey("EKR_CR")) table.Value.Add("EKR_CR", "GUID");
                    if (!table.Value.ContainsKey("EKR_DR")) table.Value.Add("EKR_DR", "GUID");
                    if (!table.Value.ContainsKey("DEP_ACC_CR")) table.Value.Add("DEP_ACC_CR", "GUID");
                    if (!table.Value.ContainsKey("DEP_ACC_DR")) table.Value.Add("DEP_ACC_DR", "GUID");
                }
            }
        }

        /// <summary>
        /// Загрузка таблицы в БД
        /// </summary>
        /// <param name="destinationTableName">Имя таблицы в базе</param>
        /// <param name="fieldCount">Количество полей</param>
        private void LoadTable(string destinationTableName, int fieldCount, Dictionary<string, string> destinationTable)
        {
            // A separate reader over the same file, so loading works after xmlReader is closed,
            // and each call rereads the whole file.
            using (XmlTextReader ntr = new XmlTextReader(xmlFileName))
            {
                using (SqlBulkCopy bc = new SqlBulkCopy(connectionString.ConnectionString))
                {
                    ntr.WhitespaceHandling = WhitespaceHandling.None;
                    ntr.XmlResolver = null;
                    bc.DestinationTableName = "dbo.[" + destinationTableName.Replace(".", "|") + "]";
                    // The XML side gets the '.' form back, so ProceedTable accepts either form,
                    // and the columns are converted as CreateTable converted them so names and
                    // GUID types line up.
                    XmlDataReader xr = new XmlDataReader(ntr,
                                                         fieldCount,
                                                         destinationTableName.Replace("|", "."),
                                                         TableWithConvertedFields(destinationTable));
                    // Raises the timeout from the default 30 seconds to 60; rows go to the server
                    // in batches of 10,000.
                    bc.BulkCopyTimeout = 60;
                    bc.BatchSize = 10000;
                    bc.WriteToServer(xr);
                }
            }
        }

        private void ParseRow(XElement row)
        {
            String type;
            String name;
            // Many rows share one entry, so a table's columns are the union of the fields of all
            // its rows.
            String tableName = row.Name.ToString();
            if (!tables.ContainsKey(tableName))
                tables.Add(tableName, null);
            if (tables[tableName] == null)
                tables[tableName] = new Dictionary<string, string>();

            // Register rows keep their fields inside Records/Record elements, and each field's
            // type is fixed by its name; a RecordRef string column is added as well.
            if (tableName.Contains("RegisterRecordSet"))
            {
                if (!tables[tableName].ContainsKey("RecordRef"))
                    tables[tableName].Add("RecordRef", "Строка");
                var recordsNode = row.Elements("Records");
                foreach (var records in recordsNode)
                {
                    var recordNodes = records.Elements("Record");
                    foreach (var record in recordNodes)
                    {
                        var recordFieldNodes = record.Elements();
                        foreach (var recordField in recordFieldNodes)
                        {
                            name = TrimmedColumnName(recordField.Name.ToString());
                            // E.g. Period → Дата, Сумма → Число, Recorder → GUID; any field not
                            // listed is recorded as Строка.
                            switch (recordField.Name.ToString())
                            {
                                case "Recorder":
                                    type = "GUID";
                                    break;
                                case "Period":
                                    type = "Дата";
                                    break;
                                case "Active":
                                    type = "Булево";
                                    break;
                                case "Сумма":
                                    type = "Число";
                                    break;
                                case "AccountDr":
                                    type = "GUID";
                                    break;
                                case "AccountCr":
                                    type = "GUID";
                                    break;
                                case "Баланс":
                                    type = "GUID";
                                    break;
                                case "Учреждение":
                                    type = "GUID";
                                    break;
                                case "КБКDr":
                                    type = "GUID";
                                    break;
                                case "КБКCr":
                                    type = "GUID";
                                    break;
                                case "НомерЖурнала":
                                    type = "GUID";
                                    break;
                                case "ХарактеристикаДвиженияДт":
                                    type = "GUID";
                                    break;
                                case "ХарактеристикаДвиженияКт":
                                    type = "GUID";
                                    break;
                                case "ВалютнаяСуммаDr":
                                    type = "Число";
                                    break;
                                case "ВалютнаяСуммаCr":
                                    type = "Число";
                                    break;
                                case "КоличествоDr":
                                    type = "Число";
                                    break;
                                case "КоличествоCr":
                                    type = "Число";
                                    break;                                
                                default:
                                    type = "Строка";
                                    break;
                            }
                            // The first type seen for a column wins; later rows only add columns
                            // not yet present, and empty names are skipped.
                            if (!tables[tableName].ContainsKey(name) && !string.IsNullOrEmpty(name))
                                tables[tableName].Add(name, type);
                        }
                    }
                }
            }
            else
            {
                var descr = row.Elements();

                foreach (var elem in descr)
                {
                    name = TrimmedColumnName(elem.Name.ToString());
                    // Only xsi:type from the XML Schema instance namespace is read; its text is
                    // stored as is, and CreateTable later maps it to a SQL type, or to GUID if it
                    // names another table.
                    var typeNode = elem.Attribute(XName.Get("type", "http://www.w3.org/2001/XMLSchema-instance"));
                    type = typeNode != null ? typeNode.Value : "Строка"; //по умолчанию строка
                    if (!tables[tableName].ContainsKey(name) && !string.IsNullOrEmpty(name))
                        tables[tableName].Add(name, type);
                }
            }
        }

        /// <summary>
        /// Возвращает новую таблицу, где поля-ссылки на другие таблицы заменены на GUID
        /// </summary>
        private Dictionary<string, string> TableWithConvertedFields(Dictionary<string, string> table)
        {
            // A new dictionary keeps the original type names in tables intact, which
            // CreateForeignKeys needs to find referenced tables.
            Dictionary<string, string> convertedTable = new Dictionary<string, string>();
            foreach (var column in table)
            {
                string typeName;
                // E.g. {Ref: Строка, Owner: Catalog.Items, Date: Дата}, with Catalog.Items in the
                // map, gives {Ref: GUID, Owner: GUID, Date: Дата}.
                if (tables.ContainsKey(column.Value) || column.Key == "Ref")
                    typeName = "GUID";
                else
                    typeName = column.Value;
                convertedTable.Add(column.Key, typeName);
            }
            return convertedTable;
        }

        /// <summary>
        /// Trim strips spaces and braces only at the two ends, so " {Name} " becomes "Name" while
        /// inner characters stay.
        /// </summary>
        private string TrimmedColumnName(string sourceColumnName)
        {
            // обрезка/замена недопустимых символов для имён столбцов
            return sourceColumnName.Trim(' ', '{', '}');
        }
    }
}
