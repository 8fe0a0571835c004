/*
 * Reads every row of the __JOURNAL table in the temporary database into Journal once, when the
 * view model is built, turning each column into a string. OpenSubJournal builds a
 * SubJournalViewModel for the selected row's table and sends it through the messenger with the
 * notification "ShowSubJournalView" for a view to display.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.SqlClient;
using Converter.Common;
using Converter.Common.Definitions;

using Converter.Configuration;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

namespace Converter.ViewModels {
    public class JournalViewModel : ViewModelBase {
        private ObservableCollection<JournalRow> journal;
        private Config config;
        private JournalRow selectedJournalRow;

        public ObservableCollection<JournalRow> Journal {
            get { return journal; }
            set {
                journal = value;
                RaisePropertyChanged("Journal");
            }
        }

        public JournalRow SelectedJournalRow {
            get { return selectedJournalRow; }
            set {
                selectedJournalRow = value;
                RaisePropertyChanged("SelectedJournalRow");
            }
        }

        public RelayCommand OpenSubJournalCommand { get; set; }

        public JournalViewModel() {
            Journal = new ObservableCollection<JournalRow>();
            config = Config.Instance;

            OpenSubJournalCommand = new RelayCommand(OpenSubJournal);

            LoadJournal();
        }

        /// <summary>
        /// Any failure, from connecting through to a missing column, is reported by its message
        /// only. Rows added before the failure stay in Journal.
        /// </summary>
        private void LoadJournal() {
            try {
                using (SqlConnection connection = new SqlConnection(config.TempDbConnectionString)) {
                    DataTable journalTable = new DataTable();

                    connection.Open();
                    var sqlQuery = "SELECT * FROM dbo.[__JOURNAL]";
                    SqlDataAdapter dataAdapter = new SqlDataAdapter(sqlQuery, connection);
                    dataAdapter.Fill(journalTable);

                    // Each column is read with ToString, so a database NULL becomes an empty
                    // string. An empty TABLE_NAME is what OpenSubJournal skips.
                    foreach (DataRow dataRow in journalTable.Rows) {
                        JournalRow journalRow = new JournalRow {
                            Id = dataRow["ID"].ToString(),
                            Title = dataRow["TITLE"].ToString(),
                            Text = dataRow["TEXT"].ToString(),
                            TableName = dataRow["TABLE_NAME"].ToString(),
                            RowsNotCopied = dataRow["ROWS_NOT_COPIED"].ToString(),
                        };

                        Journal.Add(journalRow);
                    }
                }
            }
            catch(Exception e) {
                ErrorHandler.Handle(e.Message);
            }
        }

        /// <summary>
        /// Rows with an empty TableName have no per-table data and open nothing, and neither does
        /// the command with no row selected.
        /// </summary>
        private void OpenSubJournal() {
            if (SelectedJournalRow != null && SelectedJournalRow.TableName != string.Empty) {
                // The sub-journal loads its table in its constructor, so the database is already
                // queried before the message is sent.
                SubJournalViewModel subJournal = new SubJournalViewModel(SelectedJournalRow.TableName);
                Messenger.Default.Send(new NotificationMessage<SubJournalViewModel>(this, subJournal, "ShowSubJournalView"));
            }
        }
    }
}
