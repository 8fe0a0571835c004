/*
 * Loads a DataTable into a SQL Server table in the database named by the configured temp
 * connection string. Import opens one connection and wraps it in an SMO Server to find that
 * database. It then gets the rows, recreates the target table from the DataTable's columns and
 * bulk-copies the rows in. CreateSqlTable relies on SqlDatabase being set first, so Import's order
 * matters.
 */
using Converter.Common;
using Converter.Common.Definitions.Actions;
using Converter.Configuration;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using System.Data;
using System.Data.SqlClient;

namespace Converter.Import
{

    public class ImportXml : ImportBase
    {
        /// <summary>
        /// Only stores settings; no connection is opened until Import runs.
        /// </summary>
        public ImportXml(Common.Definitions.ActionItem currentAction)
        {
            Action = currentAction;
            SqlConnectionString = Config.Instance.TempDbConnectionStringBuilder;
            DataSourceName = currentAction.DataSource;
        }

        public void Import()
        {
            // This connection serves SMO and is disposed at the end; the bulk copy opens its own
            // connection from the same string.
            using (SqlConnection = new SqlConnection(SqlConnectionString.ConnectionString))
            {
                SqlConnection.Open();
                SqlServer = new Server(new ServerConnection(SqlConnection));
                SqlDatabase = SqlServer.Databases[SqlConnectionString.InitialCatalog];

                var data = GetData();
                CreateSqlTable(data, Action.TableName);
                BulkLoadData(SqlConnectionString, Action.TableName, data);
            }
        }

        /// <summary>
        /// The rows to import: the DataTable that the wizard or the configuration put in Action.Data.
        /// </summary>
        protected virtual DataTable GetData()
        {
            return (DataTable)Action.Data;
        }

        protected void BulkLoadData(SqlConnectionStringBuilder sqlConnectionString, string tableName, DataTable data)
        {
            using (SqlBulkCopy bulkCopy = new SqlBulkCopy(sqlConnectionString.ConnectionString, SqlBulkCopyOptions.TableLock))
            {
                // Closing brackets are doubled, so a name "a]b" becomes dbo.[a]]b]; a null name
                // gives dbo.[].
                bulkCopy.DestinationTableName = @"dbo.[" + (tableName ?? string.Empty).Replace("]", "]]") + "]";
                bulkCopy.BatchSize = 100000;
                bulkCopy.BulkCopyTimeout = 120;
                bulkCopy.WriteToServer(data);
            }
        }

        protected void CreateSqlTable(DataTable data, string tableName)
        {
            Table sqlTable = new Table(SqlDatabase, tableName);
            // The existing table is dropped first so a repeated import replaces it instead of
            // failing on Create.
            ImportBase.DropTableIfExist(SqlConnectionString, tableName);
            Column column;
            foreach (DataColumn dataColumn in data.Columns)
            {
                column = new Column(sqlTable, dataColumn.ColumnName);
                column.DataType = new DataType(TypeConvertor.ToSqlDataType(dataColumn.DataType));
                // Precision 10 and scale 3 are set on every column, whatever its type.
                column.DataType.NumericPrecision = 10;
                column.DataType.NumericScale = 3;
                sqlTable.Columns.Add(column);
            }
            sqlTable.Create();
            SqlTableColumnCount = sqlTable.Columns.Count;
        }
    }
}
