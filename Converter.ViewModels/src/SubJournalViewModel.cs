/*
 * Loads every row of one named table in the temporary database into SubJournal, which a view can
 * bind to. The constructor runs the load at once, and failures aren't caught here, so they reach
 * whoever creates the view model.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;

namespace Converter.ViewModels {
    public class SubJournalViewModel : ViewModelBase {
        private DataTable subJournal;

        public DataTable SubJournal {
            get { return subJournal; }
            set {
                subJournal = value;
                RaisePropertyChanged("SubJournal");
            }
        }

        public SubJournalViewModel(string tableName) {
            SubJournal = new DataTable();
            LoadSubJournalData(tableName);    
        }

        /// <summary>
        /// When the notification is "LoadSubJournalData", loads the table named in the content.
        /// Fill adds to the rows already in SubJournal rather than replacing them.
        /// </summary>
        private void NotificationMessageWithContentReceived(NotificationMessage<string> msg) {
            switch (msg.Notification) {
                case "LoadSubJournalData":
                    this.LoadSubJournalData(msg.Content);
                    break;
            }
        }

        private void LoadSubJournalData(string tableName) {
            using (SqlConnection connection = new SqlConnection(Configuration.Config.Instance.TempDbConnectionString)) {
                connection.Open();
                // The name is bracket-quoted with each ] doubled, so "a]b" becomes dbo.[a]]b]. A
                // null name gives an empty name.
                var sqlQuery = "SELECT * " +
                        "FROM dbo.[" + (tableName ?? string.Empty).Replace("]", "]]") + "]";
                SqlDataAdapter dataAdapter = new SqlDataAdapter(sqlQuery, connection);
                dataAdapter.Fill(SubJournal);
            }
        }
    }
}
