/*
 * Imports one table of a 1C XML export into the temporary database. The constructor takes the
 * action and the temporary database's connection string from Config. Import then opens the
 * connection and builds the SMO Server and Database over it. It drops any existing table, creates
 * the table from the column map and fills it through XmlProceed.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using Converter.Common;
using Converter.Common.Definitions;
using Converter.Common.Definitions.Actions;
using Converter.Configuration;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace Converter.Import
{
    /// <summary>
    /// Импорт таблицы из выгрузки 1С в XML
    /// </summary>
    public class Import1SXml : ImportBase
    {
        public Import1SXml(ActionItem currentAction)
        {
            Action = currentAction;
            SqlConnectionString = Config.Instance.TempDbConnectionStringBuilder;
            DataSourceName = currentAction.DataSource;
        }

        /// <summary>
        /// Action.Data is the table's column map from XmlProceed.TablesInXml; the SQL table is
        /// dbo.[TableName] with "." replaced by "|".
        /// </summary>
        public void Import()
        {
            // The cast throws an InvalidCastException when Data holds anything other than a
            // Dictionary<string, string>.
            var columns = (Dictionary<string, string>)Action.Data;
            // The connection is stored in the inherited property and disposed when this block
            // ends. After Import returns, the property still refers to the closed connection.
            using (SqlConnection = new SqlConnection(SqlConnectionString.ConnectionString))
            {
                SqlConnection.Open();
                SqlServer = new Server(new ServerConnection(SqlConnection));
                SqlDatabase = SqlServer.Databases[SqlConnectionString.InitialCatalog];

                var xmlProceed = new XmlProceed(Action.ConnectionString, SqlConnectionString);
                // The old table is dropped first so that a repeated import replaces it. Otherwise
                // CREATE TABLE would fail on the existing name.
                ImportBase.DropTableIfExist(SqlConnectionString, Action.TableName.Replace(".", "|"));
                xmlProceed.CreateTable(SqlDatabase, Action.TableName, columns);
                // The column count is set before ProceedTable runs, so it is already in place
                // while the rows are loaded.
                SqlTableColumnCount = columns.Count;
                xmlProceed.ProceedTable(Action.TableName, columns.Count, columns);
            }
        }
    }
}
