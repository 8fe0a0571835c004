using System.Data;
using System.Data.OleDb;
using Converter.Common.Definitions;

namespace Converter.Import
{
    /// <summary>
    /// Импорт таблицы из источника OLE DB (Excel, Access, dBase, текстовый файл, SQL Server)
    /// </summary>
    public class ImportOle : ImportXml
    {
        public ImportOle(ActionItem currentAction)
            : base(currentAction)
        {
        }

        /// <summary>
        /// Reads the whole table through the action's OLE DB connection string, made by the wizard.
        /// </summary>
        protected override DataTable GetData()
        {
            var data = new DataTable(Action.TableName);
            using (var oleDbConnection = new OleDbConnection(Action.ConnectionString))
            using (var dataAdapter = new OleDbDataAdapter("SELECT * FROM [" + Action.TableName + "]", oleDbConnection))
            {
                dataAdapter.Fill(data);
            }

            return data;
        }
    }
}
