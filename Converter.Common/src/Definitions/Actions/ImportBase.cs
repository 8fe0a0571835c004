using System.Data.SqlClient;
using Microsoft.SqlServer.Management.Smo;

namespace Converter.Common.Definitions.Actions
{
    /// <summary>
    /// Common state of an import action: the action itself, the temporary database it writes to and
    /// the SMO objects over that connection.
    /// </summary>
    public abstract class ImportBase
    {
        public ActionItem Action { get; set; }

        public SqlConnectionStringBuilder SqlConnectionString { get; set; }

        public DataSources DataSourceName { get; set; }

        public SqlConnection SqlConnection { get; set; }

        public Server SqlServer { get; set; }

        public Database SqlDatabase { get; set; }

        public int SqlTableColumnCount { get; set; }

        /// <summary>
        /// Удалить таблицу dbo.[tableName], если она существует
        /// </summary>
        public static void DropTableIfExist(SqlConnectionStringBuilder sqlConnectionString, string tableName)
        {
            using (var sqlConnection = new SqlConnection(sqlConnectionString.ConnectionString))
            {
                sqlConnection.Open();
                // The name is checked through a parameter; DROP TABLE needs it as a bracketed
                // identifier with "]" doubled.
                var quotedTableName = "dbo.[" + tableName.Replace("]", "]]") + "]";
                using (var sqlCommand = new SqlCommand("IF OBJECT_ID(@tableName, N'U') IS NOT NULL DROP TABLE " + quotedTableName, sqlConnection))
                {
                    sqlCommand.Parameters.AddWithValue("@tableName", quotedTableName);
                    sqlCommand.ExecuteNonQuery();
                }
            }
        }
    }
}
