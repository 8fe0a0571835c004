// Stand-in for SMO's Microsoft.SqlServer.Management.Common.ServerConnection: only the members the
// converter calls. It runs the T-SQL that the SMO stand-in writes on the connection it is given.
using System.Data.SqlClient;

namespace Microsoft.SqlServer.Management.Common
{
    /// <summary>
    /// Wraps an open SqlConnection; every statement runs on it.
    /// </summary>
    public class ServerConnection
    {
        private readonly SqlConnection sqlConnection;

        public ServerConnection(SqlConnection sqlConnection)
        {
            this.sqlConnection = sqlConnection;
        }

        /// <summary>
        /// Runs one statement, opening the connection when it is closed.
        /// </summary>
        public int ExecuteNonQuery(string sqlCommand)
        {
            if (this.sqlConnection.State == System.Data.ConnectionState.Closed)
            {
                this.sqlConnection.Open();
            }

            using (var command = new SqlCommand(sqlCommand, this.sqlConnection))
            {
                return command.ExecuteNonQuery();
            }
        }
    }
}
