// Stand-in for SQL Server: the database side. Turns the T-SQL that the converter sends into SQLite
// statements and runs them on one SQLite file per database.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public enum ColumnType { Int, BigInt, Float, Decimal, Bit, DateTime, Guid, NVarChar, VarBinary }

    public class Column
    {
        public string Name;
        public ColumnType Type;
        public byte Precision = 18;
        public byte Scale;
    }

    public class ResultSet
    {
        public List<Column> Columns = new List<Column>();
        public List<object[]> Rows = new List<object[]>();
    }

    public class BatchResult
    {
        public List<ResultSet> ResultSets = new List<ResultSet>();
        public int RecordsAffected = -1;
    }

    /// <summary>
    /// An error that reaches the client as a SQL Server error with this number.
    /// </summary>
    public class SqlErrorException : Exception
    {
        public int Number { get; private set; }

        public SqlErrorException(int number, string message) : base(message)
        {
            this.Number = number;
        }
    }

    /// <summary>
    /// One client connection's database: the SQLite file of the catalog it logged in to.
    /// </summary>
    public class Engine : IDisposable
    {
        private const string Ident = "(\"(?:[^\"]|\"\")*\"|[\\w|$#@]+)";
        private static readonly RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        private static readonly Regex CreateDatabase = new Regex(@"^\s*CREATE\s+DATABASE\s+" + Ident, Options);
        /// <summary>
        /// SET RECOVERY is matched and skipped, so it changes nothing here. SQL Server would set
        /// the database's recovery model.
        /// </summary>
        private static readonly Regex AlterDatabaseRecovery = new Regex(@"^\s*ALTER\s+DATABASE\s+" + Ident + @"\s+SET\s+RECOVERY\s+\w+", Options);
        private static readonly Regex DropIfUserTable = new Regex(
            @"^\s*IF\s+exists\s*\(\s*select\s+\*\s+from\s+sysobjects\s+where\s+id\s*=\s*object_id\s*\(\s*'[^']*'\s*\)\s+and\s+OBJECTPROPERTY\s*\(\s*id\s*,\s*'IsUserTable'\s*\)\s*=\s*1\s*\)\s*DROP\s+TABLE\s+" + Ident, Options);
        private static readonly Regex DropIfObjectId = new Regex(
            @"^\s*IF\s+OBJECT_ID\s*\(\s*(?:@\w+|'[^']*')\s*,\s*'U'\s*\)\s+IS\s+NOT\s+NULL\s+DROP\s+TABLE\s+" + Ident, Options);
        private static readonly Regex AlterColumn = new Regex(
            @"^\s*ALTER\s+TABLE\s+" + Ident + @"\s+ALTER\s+COLUMN\s+" + Ident + @"\s+(.+?)\s*$", Options);
        private static readonly Regex AddConstraint = new Regex(
            @"^\s*ALTER\s+TABLE\s+" + Ident + @"\s+ADD\s+(CONSTRAINT\s+.+?)\s*$", Options);

        private readonly string dataFolder;
        private SqliteConnection connection;

        public Engine(string dataFolder, string database)
        {
            this.dataFolder = dataFolder;
            this.Database = string.IsNullOrEmpty(database) ? "master" : database;
            string path = this.PathOf(this.Database);
            if (this.Database != "master" && !File.Exists(path))
            {
                throw new SqlErrorException(4060, "Cannot open database \"" + this.Database + "\" requested by the login. The login failed.");
            }

            this.connection = new SqliteConnection("Data Source=" + path);
            this.connection.Open();
        }

        public string Database { get; private set; }

        public void Dispose()
        {
            this.connection.Dispose();
        }

        private string PathOf(string database)
        {
            return Path.Combine(this.dataFolder, database + ".sqlite");
        }

        /// <summary>
        /// Runs one batch. The converter's own T-SQL forms (CREATE/ALTER DATABASE, the drop-if-exists
        /// forms, ALTER COLUMN, ADD CONSTRAINT) are carried out here; the rest goes to SQLite.
        /// </summary>
        public BatchResult Execute(string tsql, IList<KeyValuePair<string, object>> parameters)
        {
            var result = new BatchResult();
            string rest = Translate(tsql);
            while (rest.Trim().Length > 0)
            {
                Match match;
                if ((match = CreateDatabase.Match(rest)).Success)
                {
                    string name = Unquote(match.Groups[1].Value);
                    if (File.Exists(this.PathOf(name)))
                        throw new SqlErrorException(1801, "Database '" + name + "' already exists. Choose a different database name.");
                    using (var created = new SqliteConnection("Data Source=" + this.PathOf(name)))
                    {
                        created.Open();
                        using (var command = new SqliteCommand("PRAGMA user_version = 1", created))
                            command.ExecuteNonQuery();
                    }
                }
                else if ((match = AlterDatabaseRecovery.Match(rest)).Success)
                {
                    // Recovery models mean nothing to SQLite.
                }
                else if ((match = DropIfUserTable.Match(rest)).Success || (match = DropIfObjectId.Match(rest)).Success)
                {
                    // Only the name after DROP TABLE is used. The name given to object_id or
                    // OBJECT_ID is never examined. SQL Server evaluates that name and drops the
                    // table only when it names an existing user table.
                    this.Run("DROP TABLE IF EXISTS " + match.Groups[1].Value, null, result);
                }
                else if ((match = AlterColumn.Match(rest)).Success)
                {
                    string column = Unquote(match.Groups[2].Value);
                    this.Rebuild(match.Groups[1].Value, definitions =>
                    {
                        int index = definitions.FindIndex(d => Unquote(Regex.Match(d, "^\\s*" + Ident).Value).Equals(column, StringComparison.OrdinalIgnoreCase));
                        if (index < 0)
                            throw new SqlErrorException(4924, "ALTER TABLE ALTER COLUMN failed because column '" + column + "' does not exist.");
                        definitions[index] = match.Groups[2].Value + " " + match.Groups[3].Value;
                    });
                }
                else if ((match = AddConstraint.Match(rest)).Success)
                {
                    this.Rebuild(match.Groups[1].Value, definitions => definitions.Add(match.Groups[2].Value));
                }
                else
                {
                    this.Run(rest, parameters, result);
                    break;
                }

                rest = rest.Substring(match.Length);
            }

            return result;
        }

        /// <summary>
        /// The columns of a table, typed as declared, for SET FMTONLY ON select * from ...
        /// </summary>
        public ResultSet Describe(string table)
        {
            var result = new BatchResult();
            this.Run("SELECT * FROM " + Translate(table) + " LIMIT 0", null, result);
            return result.ResultSets[0];
        }

        /// <summary>
        /// Inserts bulk-loaded rows in one transaction; returns the row count.
        /// </summary>
        public int BulkInsert(string table, IList<string> columns, IList<object[]> rows)
        {
            using (var transaction = this.connection.BeginTransaction())
            using (var command = this.connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "INSERT INTO " + Translate(table) + " (" + string.Join(", ", columns.Select(QuoteName)) + ") VALUES (" +
                                      string.Join(", ", columns.Select((c, i) => "$p" + i)) + ")";
                for (int i = 0; i < columns.Count; i++)
                    command.Parameters.Add(new SqliteParameter("$p" + i, null));
                foreach (var row in rows)
                {
                    for (int i = 0; i < columns.Count; i++)
                        command.Parameters[i].Value = ToStorage(row[i]);
                    command.ExecuteNonQuery();
                }

                transaction.Commit();
            }

            return rows.Count;
        }

        private void Run(string sql, IList<KeyValuePair<string, object>> parameters, BatchResult result)
        {
            try
            {
                using (var command = this.connection.CreateCommand())
                {
                    command.CommandText = sql;
                    if (parameters != null)
                    {
                        foreach (var parameter in parameters.Where(p => sql.IndexOf(p.Key, StringComparison.OrdinalIgnoreCase) >= 0))
                            command.Parameters.AddWithValue(parameter.Key, ToStorage(parameter.Value));
                    }

                    using (var reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0)
                                result.ResultSets.Add(ReadResultSet(reader));
                        }
                        while (reader.NextResult());

                        if (reader.RecordsAffected >= 0)
                            result.RecordsAffected = Math.Max(result.RecordsAffected, 0) + reader.RecordsAffected;
                    }
                }
            }
            catch (SqliteException ex)
            {
                // Every SQLite error reaches the client as number 50000 with SQLite's own message.
                // SQL Server would report each error under its own number.
                throw new SqlErrorException(50000, ex.Message);
            }
        }

        /// <summary>
        /// SQLite has no ALTER COLUMN or ADD CONSTRAINT: the table is created again with its column and
        /// constraint definitions as changed by change, keeping its rows.
        /// </summary>
        private void Rebuild(string table, Action<List<string>> change)
        {
            string name = Unquote(table);
            string sql;
            using (var command = new SqliteCommand("SELECT sql FROM sqlite_master WHERE type = 'table' AND name = $name COLLATE NOCASE", this.connection))
            {
                command.Parameters.AddWithValue("$name", name);
                sql = command.ExecuteScalar() as string;
            }

            if (sql == null)
                throw new SqlErrorException(4902, "Cannot find the object \"" + name + "\" because it does not exist or you do not have permissions.");
            var definitions = new List<string>();
            int depth = 0, start = sql.IndexOf('(') + 1;
            for (int i = start; i < sql.Length; i++)
            {
                depth += sql[i] == '(' ? 1 : sql[i] == ')' ? -1 : 0;
                if (depth < 0 || depth == 0 && sql[i] == ',')
                {
                    definitions.Add(sql.Substring(start, i - start).Trim());
                    start = i + 1;
                }

                if (depth < 0)
                    break;
            }

            change(definitions);
            string temporary = QuoteName(name + "__rebuild");
            // The rows are copied with INSERT ... SELECT *, so after ALTER COLUMN each value keeps
            // whatever SQLite's column affinity makes of it. SQL Server converts every value to
            // the new type and fails the statement when a value cannot be converted.
            this.Run("CREATE TABLE " + temporary + " (" + string.Join(", ", definitions) + "); INSERT INTO " + temporary + " SELECT * FROM " + QuoteName(name) +
                     "; DROP TABLE " + QuoteName(name) + "; ALTER TABLE " + temporary + " RENAME TO " + QuoteName(name), null, new BatchResult());
        }

        /// <summary>
        /// The whole declared type of a table's column, numeric(38,4) included; null for none.
        /// </summary>
        private string DeclaredType(string table, string column)
        {
            if (string.IsNullOrEmpty(table))
                return null;
            using (var command = new SqliteCommand("SELECT type FROM pragma_table_info($table) WHERE name = $column COLLATE NOCASE", this.connection))
            {
                command.Parameters.AddWithValue("$table", table);
                command.Parameters.AddWithValue("$column", column ?? string.Empty);
                return command.ExecuteScalar() as string;
            }
        }

        private ResultSet ReadResultSet(SqliteDataReader reader)
        {
            var resultSet = new ResultSet();
            // The schema table names a column's table; an expression has none.
            DataTable schema = reader.GetSchemaTable();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                for (int i = 0; i < row.Length; i++)
                    row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                resultSet.Rows.Add(row);
            }

            for (int i = 0; i < reader.FieldCount; i++)
            {
                var column = new Column { Name = reader.GetName(i) };
                string declared = this.DeclaredType(schema.Rows[i]["BaseTableName"] as string, schema.Rows[i]["BaseColumnName"] as string);
                object sample = resultSet.Rows.Select(r => r[i]).FirstOrDefault(v => v != null);
                SetType(column, declared, sample);
                foreach (var row in resultSet.Rows)
                    row[i] = FromStorage(row[i], column);
                resultSet.Columns.Add(column);
            }

            return resultSet;
        }

        /// <summary>
        /// A table column keeps its declared type; an expression's type follows its value.
        /// </summary>
        private static void SetType(Column column, string declared, object sample)
        {
            string type = (declared ?? string.Empty).ToLowerInvariant();
            Match numeric = Regex.Match(type, @"^(numeric|decimal)\s*(?:\(\s*(\d+)\s*(?:,\s*(\d+)\s*)?\))?");
            // A datetimeoffset column contains "datetime" in its name, so it is read back as
            // DateTime and its offset is lost. SQL Server returns a DateTimeOffset.
            if (type.Contains("uniqueidentifier"))
                column.Type = ColumnType.Guid;
            else if (type.Contains("datetime") || type == "date")
                column.Type = ColumnType.DateTime;
            else if (type == "bit")
                column.Type = ColumnType.Bit;
            else if (numeric.Success)
            {
                column.Type = ColumnType.Decimal;
                column.Precision = numeric.Groups[2].Success ? byte.Parse(numeric.Groups[2].Value) : (byte)18;
                column.Scale = numeric.Groups[3].Success ? byte.Parse(numeric.Groups[3].Value) : (byte)0;
            }
            else if (type == "bigint")
                column.Type = ColumnType.BigInt;
            else if (type.Contains("int"))
                column.Type = ColumnType.Int;
            else if (type.StartsWith("float") || type == "real" || type == "double")
                column.Type = ColumnType.Float;
            else if (type.Contains("char") || type.Contains("text"))
                column.Type = ColumnType.NVarChar;
            else if (type.Contains("binary") || type == "blob")
                column.Type = ColumnType.VarBinary;
            else if (sample is long)
                column.Type = ColumnType.BigInt;
            else if (sample is double)
                column.Type = ColumnType.Float;
            else if (sample is byte[])
                column.Type = ColumnType.VarBinary;
            else
                column.Type = ColumnType.NVarChar;
        }

        private static object FromStorage(object value, Column column)
        {
            if (value == null)
                return null;
            var invariant = CultureInfo.InvariantCulture;
            switch (column.Type)
            {
                case ColumnType.Guid:
                    return value is byte[] bytes ? new Guid(bytes) : Guid.Parse(Convert.ToString(value, invariant));
                case ColumnType.DateTime:
                    return DateTime.Parse(Convert.ToString(value, invariant), invariant);
                case ColumnType.Bit:
                    return value is string text ? bool.Parse(text) : Convert.ToInt64(value, invariant) != 0;
                case ColumnType.Decimal:
                    // Rounding to the scale happens only on read, and the precision is never
                    // checked. SQL Server rounds on write and rejects a value that exceeds the
                    // precision with an overflow error.
                    return Math.Round(Convert.ToDecimal(value, invariant), column.Scale);
                case ColumnType.Int:
                    return Convert.ToInt32(value, invariant);
                case ColumnType.BigInt:
                    return Convert.ToInt64(value, invariant);
                case ColumnType.Float:
                    return Convert.ToDouble(value, invariant);
                case ColumnType.VarBinary:
                    return value as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(value, invariant));
                default:
                    return Convert.ToString(value, invariant);
            }
        }

        private static object ToStorage(object value)
        {
            if (value is Guid guid)
                return guid.ToString("D").ToUpperInvariant();
            // DateTime values are stored to the exact millisecond, so .001 stays .001. SQL
            // Server's datetime rounds to .000, .003 or .007.
            if (value is DateTime dateTime)
                return dateTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            if (value is bool flag)
                return flag ? 1L : 0L;
            return value ?? DBNull.Value;
        }

        /// <summary>
        /// T-SQL to SQLite: [names] (with "]]") become "names", N'...' becomes '...', the dbo schema
        /// goes, (max) becomes a length and INT IDENTITY an autoincrement key. Text in quotes and
        /// comments stays as written.
        /// </summary>
        public static string Translate(string tsql)
        {
            var builder = new StringBuilder();
            int i = 0;
            while (i < tsql.Length)
            {
                char c = tsql[i];
                bool nationalString = (c == 'N' || c == 'n') && i + 1 < tsql.Length && tsql[i + 1] == '\'' &&
                                      (i == 0 || !char.IsLetterOrDigit(tsql[i - 1]) && tsql[i - 1] != '_');
                if (c == '\'' || nationalString)
                {
                    int start = nationalString ? i + 1 : i;
                    int end = start + 1;
                    while (end < tsql.Length && (tsql[end] != '\'' || end + 1 < tsql.Length && tsql[end + 1] == '\''))
                        end += tsql[end] == '\'' ? 2 : 1;
                    builder.Append(tsql, start, Math.Min(end + 1, tsql.Length) - start);
                    i = end + 1;
                }
                else if (c == '[')
                {
                    int end = i + 1;
                    while (end < tsql.Length && (tsql[end] != ']' || end + 1 < tsql.Length && tsql[end + 1] == ']'))
                        end += tsql[end] == ']' ? 2 : 1;
                    builder.Append(QuoteName(tsql.Substring(i + 1, Math.Min(end, tsql.Length) - i - 1).Replace("]]", "]")));
                    i = end + 1;
                }
                else if (c == '-' && i + 1 < tsql.Length && tsql[i + 1] == '-')
                {
                    int end = tsql.IndexOf('\n', i);
                    end = end < 0 ? tsql.Length : end;
                    builder.Append(tsql, i, end - i);
                    i = end;
                }
                else if (c == '/' && i + 1 < tsql.Length && tsql[i + 1] == '*')
                {
                    int end = tsql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    end = end < 0 ? tsql.Length : end + 2;
                    builder.Append(tsql, i, end - i);
                    i = end;
                }
                else
                {
                    int end = i + 1;
                    while (end < tsql.Length && !IsTokenStart(tsql, end))
                        end++;
                    builder.Append(Code(tsql.Substring(i, end - i)));
                    i = end;
                }
            }

            return Regex.Replace(builder.ToString(), "(?<![\\w\"])(?:dbo|\"dbo\")\\s*\\.\\s*", string.Empty, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// A quoted text, a bracketed name or a comment starts here.
        /// </summary>
        private static bool IsTokenStart(string tsql, int i)
        {
            char c = tsql[i];
            char next = i + 1 < tsql.Length ? tsql[i + 1] : ' ';
            return c == '\'' || c == '[' || c == '-' && next == '-' || c == '/' && next == '*' ||
                   (c == 'N' || c == 'n') && next == '\'' && !char.IsLetterOrDigit(tsql[i - 1]) && tsql[i - 1] != '_';
        }

        private static string Code(string text)
        {
            text = Regex.Replace(text, @"\(\s*max\s*\)", "(2147483647)", RegexOptions.IgnoreCase);
            // The seed and increment are dropped and the column becomes the primary key. SQLite's
            // AUTOINCREMENT then counts from 1 in steps of 1. SQL Server's IDENTITY starts at the
            // seed, steps by the increment and creates no key on its own.
            return Regex.Replace(text, @"\bINT\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
        }

        public static string QuoteName(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// The bare name of a table or database: schema dropped, quotes removed.
        /// </summary>
        public static string Unquote(string name)
        {
            name = Translate(name).Trim();
            if (name.StartsWith("\"") && name.EndsWith("\"") && name.Length > 1)
                return name.Substring(1, name.Length - 2).Replace("\"\"", "\"");
            return name;
        }
    }
}
