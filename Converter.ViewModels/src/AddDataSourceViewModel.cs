/*
 * Drives a two-step wizard that adds import actions for the tables of one chosen data source. On
 * step 1 the user picks a source and a path, server or credentials. Next then calls
 * RetrievingTables, which builds an OLE DB connection string or reads an XML file and fills
 * TableNames with every table found, all ticked. On step 2 Next calls
 * InsertingTablesIntoSelectedItem, which checks the ticked names, adds one ActionItem per ticked
 * table to the configuration's selected plan item and sends a notification to close the view. The
 * connection string builder, xmlData and tables fields carry step 1's results into step 2, so step
 * 2 relies on step 1 having run for the same source.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Xml;
using Converter.Common;
using Converter.Common.Definitions;
using Converter.Configuration;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;

namespace Converter.ViewModels {
    /// <summary>
    /// One row of the table list, pairing a table name with a checkbox state. IsSelected raises its
    /// own change, so a row's checkbox follows code that sets it.
    /// </summary>
    public class TableName : ObservableObject {
        private bool isSelected;

        public bool IsSelected {
            get { return isSelected; }
            set {
                isSelected = value;
                RaisePropertyChanged("IsSelected");
            }
        }
        public string Name { get; set; }

        public TableName() { }
    }

    public class AddDataSourceViewModel : ViewModelBase {
        /// <summary>
        /// Wizard page: 1 is source choice and 2 is table choice. Next and Back move it by one.
        /// </summary>
        private int step;
        private bool areAllSelected;

        /// <summary>
        /// Maps each DataSources value to the caption shown for it. It is filled once, in the
        /// constructor.
        /// </summary>
        private Dictionary<DataSources, string> sources;
        private ObservableCollection<TableName> tableNames;
        private ObservableCollection<string> sqlServers;
        private string selectedSqlServer;
        private ObservableCollection<string> databases;
        private string selectedDatabase;
        private string selectedPath;
        /// <summary>
        /// Tables of the Xml1S source, keyed by table name. In step 2 each ticked entry's value
        /// becomes its ActionItem's Data.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> tables;

        /// <summary>
        /// RetrievingTables rebuilds this for every source. Only the non-XML sources use it, both
        /// to list tables and as each ActionItem's connection string.
        /// </summary>
        private OleDbConnectionStringBuilder oleConnectionStringBuilder;
        /// <summary>
        /// Holds the whole file for the Xml source. Step 2 takes each ticked DataTable from it by
        /// name.
        /// </summary>
        private DataSet xmlData;

        private bool firstRowContainsHeaders;
        private bool isWindowsCredentials;
        private string username;
        private string password;
        /// <summary>
        /// Pair of source key and caption. Its key, read through SelectedSourceKey, drives every
        /// switch below.
        /// </summary>
        private KeyValuePair<DataSources, string> selectedSource;

        private Config config;

        public int Step {
            get { return step; }
            set {
                step = value;
                RaisePropertyChanged("Step");
            }
        }

        /// <summary>
        /// State of the header checkbox. It reaches the rows only when AllCheckedClick runs, and
        /// ticking single rows doesn't change it.
        /// </summary>
        public bool AreAllSelected {
            get { return areAllSelected; }
            set {
                areAllSelected = value;
                RaisePropertyChanged("AreAllSelected");
            }
        }

        public Dictionary<DataSources, string> Sources {
            get { return sources; }
            set {
                sources = value;
                RaisePropertyChanged("Sources");
            }
        }

        public ObservableCollection<TableName> TableNames {
            get { return tableNames; }
            set {
                tableNames = value;
                RaisePropertyChanged("TableNames");
            }
        }

        public ObservableCollection<string> SqlServers {
            get { return sqlServers; }
            set {
                sqlServers = value;
                RaisePropertyChanged("SqlServers");
            }
        }

        public string SelectedSqlServer {
            get { return selectedSqlServer; }
            set {
                selectedSqlServer = value;
                RaisePropertyChanged("SelectedSqlServer");
            }
        }

        public ObservableCollection<string> Databases {
            get { return databases; }
            set {
                databases = value;
                RaisePropertyChanged("Databases");
            }
        }

        public string SelectedDatabase {
            get { return selectedDatabase; }
            set {
                selectedDatabase = value;
                RaisePropertyChanged("SelectedDatabase");
            }
        }

        public string SelectedPath {
            get { return selectedPath; }
            set {
                selectedPath = value;
                RaisePropertyChanged("SelectedPath");
            }
        }

        /// <summary>
        /// Only the Excel and delimited-text connection strings read this. When it is false, they
        /// add HDR=No.
        /// </summary>
        public bool FirstRowContainsHeaders {
            get { return firstRowContainsHeaders; }
            set {
                firstRowContainsHeaders = value;
                RaisePropertyChanged("FirstRowContainsHeaders");
            }
        }

        /// <summary>
        /// Read only for SQL Server: true selects integrated security, and false sends Username and
        /// Password.
        /// </summary>
        public bool IsWindowsCredentials {
            get { return isWindowsCredentials; }
            set {
                isWindowsCredentials = value;
                RaisePropertyChanged("IsWindowsCredentials");
            }
        }

        public string Username {
            get { return username; }
            set {
                username = value;
                RaisePropertyChanged("Username");
            }
        }

        public string Password {
            get { return password; }
            set {
                password = value;
                RaisePropertyChanged("Password");
            }
        }

        /// <summary>
        /// Derived from SelectedSource, so the SelectedSource setter raises a change for this name
        /// too.
        /// </summary>
        public DataSources SelectedSourceKey {
            get { return selectedSource.Key; }
        }

        public KeyValuePair<DataSources, string> SelectedSource {
            get { return selectedSource; }
            set {
                selectedSource = value;
                RaisePropertyChanged("SelectedSource");
                RaisePropertyChanged("SelectedSourceKey");
            }
        }

        public RelayCommand NextCommand { get; set; }
        public RelayCommand BackCommand { get; set; }
        public RelayCommand BrowseFileCommand { get; set; }
        public RelayCommand BrowseFolderCommand { get; set; }
        public RelayCommand AllCheckedClickCommand { get; set; }
        public RelayCommand SelectedSourceChangedCommand { get; set; }

        /// <summary>
        /// Starts on step 1 with Xml1S chosen, headers assumed in the first row, Windows
        /// credentials and an empty table list.
        /// </summary>
        public AddDataSourceViewModel() {
            config = Config.Instance;
            Sources = new Dictionary<DataSources, string>() {
                {DataSources.Xml1S, "1С (выгрузка в XML)"},
                {DataSources.Excel, "Microsoft Excel"},
                {DataSources.Access, "Microsoft Access"},
                {DataSources.Dbase, "Файлы dBase"},
                {DataSources.DelimitedText, "Текстовый файл с разделителем"},
                {DataSources.SqlServer, "SQL Server"},
                {DataSources.Xml, "XML"},
            };
            Step = 1;
            // This must match the Xml1S entry in Sources, with the same key and text, so a
            // selector bound to Sources shows it as chosen.
            SelectedSource = new KeyValuePair<DataSources, string>(DataSources.Xml1S, "1С (выгрузка в XML)");
            FirstRowContainsHeaders = true;
            IsWindowsCredentials = true;
            TableNames = new ObservableCollection<TableName>();
            AreAllSelected = true;

            NextCommand = new RelayCommand(Next);
            BackCommand = new RelayCommand(Back);
            BrowseFileCommand = new RelayCommand(BrowseFile);
            BrowseFolderCommand = new RelayCommand(BrowseFolder);
            AllCheckedClickCommand = new RelayCommand(AllCheckedClick);
            SelectedSourceChangedCommand = new RelayCommand(SelectedSourceChanged);
        }

        /// <summary>
        /// Copies the header checkbox state to every row; each TableName raises its change, so rows
        /// already on screen refresh.
        /// </summary>
        private void AllCheckedClick() {
            foreach (TableName item in TableNames) {
                item.IsSelected = AreAllSelected;
            }
        }

        /// <summary>
        /// Clears the path and credentials entered for the previous source, so they aren't sent to
        /// the new one, and restores the header default.
        /// </summary>
        private void SelectedSourceChanged() {
            SelectedPath = string.Empty;
            Username = string.Empty;
            Password = string.Empty;
            FirstRowContainsHeaders = true;
        }

        private void BrowseFile() {
            OpenFileDialog openFileDialog = new OpenFileDialog { InitialDirectory = Environment.CurrentDirectory };

            // Xml, Xml1S and every other source without a case here get the XML filter.
            switch (SelectedSourceKey) {
                case DataSources.Access:
                    openFileDialog.Filter = "Access файлы (*.mdb, *.accdb)|*.mdb;*.accdb";
                    break;
                case DataSources.Excel:
                    openFileDialog.Filter = "Excel файлы (*.xls, *.xlsx)|*.xls;*.xlsx";
                    break;
                default:
                    openFileDialog.Filter = "XML файлы|*.xml";
                    break;
            }

            // ShowDialog returns a nullable bool, and only true means a file was picked.
            // Cancelling leaves SelectedPath as it was.
            if (openFileDialog.ShowDialog() == true) {
                SelectedPath = openFileDialog.FileName;
            }
        }

        private void BrowseFolder() {
            System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog {
                SelectedPath = Environment.CurrentDirectory
            };

            // Cancelling leaves SelectedPath unchanged.
            if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                SelectedPath = folderBrowserDialog.SelectedPath;
            }
        }

        /// <summary>
        /// Only moves the page back. The tables and ticks in TableNames stay until the next
        /// RetrievingTables clears them.
        /// </summary>
        private void Back() {
            Step--;
        }

        /// <summary>
        /// Any exception from either step is reported together with SelectedPath. In step 1 the
        /// Step++ is then skipped, so the user stays on the source page.
        /// </summary>
        private void Next() {
            try {
                switch (Step) {
                    case 1:
                        // SQL Server uses server and database instead of a path.
                        if (SelectedSourceKey != DataSources.SqlServer && string.IsNullOrEmpty(SelectedPath)) {
                            // The break leaves the switch with Step still at 1.
                            ErrorHandler.Handle("Не выбран путь к файлу или директории");
                            break;
                        }

                        RetrievingTables();
                        Step++;
                        break;
                    case 2:
                        InsertingTablesIntoSelectedItem();
                        break;
                }
            }
            catch (Exception exception) {
                ErrorHandler.Handle(exception + "\r\n" + "Путь к файлу: " + SelectedPath);
            }
        }

        /// <summary>
        /// Works in two passes. The first checks every ticked name and returns at the first bad
        /// one, so nothing is added unless all pass. The second builds and adds the actions.
        /// </summary>
        private void InsertingTablesIntoSelectedItem() {
            // проверка на длину имени таблицы
            foreach (TableName item in TableNames) {
                if (item.IsSelected) {
                    if (!Utils.IsNameOk(item.Name)) {
                        return;
                    }
                    // dBase names must be eight characters or fewer: "CUSTOMER" (8) passes, and
                    // "CUSTOMERS" (9) stops the whole import.
                    if (SelectedSourceKey == DataSources.Dbase && item.Name.Length > 8) {
                        ErrorHandler.Handle(
                            $"Длина имени файла должна быть не более 8 символов{Environment.NewLine}Таблица \"{item.Name}\"");
                        return;
                    }
                }
            }

            ActionItem actionItem;
            foreach (TableName item in TableNames) {
                if (item.IsSelected) {
                    // Each action is ticked, named after its table and typed as an import from the
                    // current source.
                    actionItem = new ActionItem {
                        Checked = true,
                        TableName = item.Name,
                        DataSource = SelectedSourceKey,
                        Name = $"Импорт ({item.Name})",
                        Type = ActionTypes.Import
                    };

                    // XML sources carry their data in the action and use the path as
                    // ConnectionString. OLE DB sources carry only the connection string, which is
                    // the same for every table in this run.
                    switch (SelectedSourceKey) {
                        case DataSources.Xml:
                            actionItem.Data = xmlData.Tables[actionItem.TableName];
                            actionItem.ConnectionString = SelectedPath;
                            break;
                        case DataSources.Xml1S:
                            actionItem.Data = tables[actionItem.TableName];
                            actionItem.ConnectionString = SelectedPath;
                            break;
                        default:
                            actionItem.ConnectionString = oleConnectionStringBuilder.ConnectionString;
                            break;
                    }
                    // When no plan item is selected, the actions are dropped, yet the close
                    // notification below is still sent.
                    config.SelectedPlanItem?.ActionItems.Add(actionItem);
                }
            }

            // Sent after every table has been handled, even when none was ticked, so the wizard
            // closes whenever the name check passed.
            Messenger.Default.Send(new NotificationMessage("CloseAddDataSourceView"));
        }

        /// <summary>
        /// Runs in two phases. The first switch builds the OLE DB connection string for the chosen
        /// source, and the second lists that source's tables into TableNames. The Jet 4.0 provider
        /// is the default, and Excel files other than xls and SQL Server replace it.
        /// </summary>
        private void RetrievingTables() {
            oleConnectionStringBuilder = new OleDbConnectionStringBuilder {Provider = "Microsoft.Jet.OLEDB.4.0"};
            switch (SelectedSourceKey) {
                case DataSources.Excel:
                    oleConnectionStringBuilder.DataSource = SelectedPath;
                    // The extension comparison ignores case, so "BOOK.XLS" is an Excel 8.0 file too.
                    if (SelectedPath.Substring(SelectedPath.LastIndexOf('.') + 1).Equals("xls", StringComparison.OrdinalIgnoreCase)) {
                        oleConnectionStringBuilder.Add("Extended Properties", "Excel 8.0");
                    }
                    else {
                        // Every extension other than xls takes this branch, including xlsx. With
                        // no dot in the path, LastIndexOf gives -1, the whole path is compared,
                        // and it also lands here.
                        oleConnectionStringBuilder.Provider = "Microsoft.ACE.OLEDB.12.0";
                        oleConnectionStringBuilder.Add("Extended Properties", "Excel 12.0");
                    }
                    if (!FirstRowContainsHeaders) {
                        // Appends to the value just set, so "Excel 12.0" becomes "Excel
                        // 12.0;HDR=No" and the first row is read as data.
                        oleConnectionStringBuilder["Extended Properties"] = oleConnectionStringBuilder["Extended Properties"] + ";HDR=No";
                    }
                    break;
                case DataSources.Access:
                    oleConnectionStringBuilder.DataSource = SelectedPath;
                    // An empty Username logs in as Admin with no password. Otherwise both User ID
                    // and Password come from the inputs.
                    if (Username == string.Empty) {
                        oleConnectionStringBuilder.Add("User ID", "Admin");
                    }
                    else {
                        oleConnectionStringBuilder.Add("User ID", Username);
                        oleConnectionStringBuilder.Add("Password", Password);
                    }
                    break;
                case DataSources.Dbase:
                    oleConnectionStringBuilder.DataSource = SelectedPath;
                    oleConnectionStringBuilder.Add("Extended Properties", "dBase IV");
                    break;
                case DataSources.DelimitedText:
                    oleConnectionStringBuilder.DataSource = SelectedPath;
                    // Builds "Text;FMT=CSVDelimited", or "Text;HDR=No;FMT=CSVDelimited" when the
                    // first row holds data.
                    string properties = "Text";
                    if (!FirstRowContainsHeaders) {
                        properties += ";HDR=No";
                    }
                    properties += ";FMT=CSVDelimited";
                    oleConnectionStringBuilder.Add("Extended Properties", properties);
                    break;
                case DataSources.SqlServer:
                    // Replaces the provider, and uses SelectedSqlServer and SelectedDatabase in
                    // place of SelectedPath.
                    oleConnectionStringBuilder.Provider = "sqloledb";
                    oleConnectionStringBuilder.DataSource = SelectedSqlServer;
                    oleConnectionStringBuilder.Add("Initial Catalog", SelectedDatabase);
                    if (IsWindowsCredentials) {
                        oleConnectionStringBuilder.Add("Integrated Security", "SSPI");
                    }
                    else {
                        oleConnectionStringBuilder.Add("User ID", Username);
                        oleConnectionStringBuilder.Add("Password", Password);
                    }
                    break;
            }

            // Cleared before refilling, so going Back and pressing Next again doesn't duplicate
            // rows. Earlier ticks are lost, and every row comes back ticked.
            TableNames.Clear();
            switch (SelectedSourceKey) {
                case DataSources.Xml:
                    // ReadXml builds DataTables from the file's structure, and each one becomes a
                    // row here.
                    xmlData = new DataSet();
                    // Both streams are disposed once the XML is read.
                    using (FileStream fileStream = File.OpenRead(SelectedPath))
                    using (BufferedStream bufferedStream = new BufferedStream(fileStream))
                    {
                        xmlData.ReadXml(new XmlTextReader(bufferedStream) { XmlResolver = null });
                    }
                    foreach (DataTable item in xmlData.Tables) {
                        TableNames.Add(new TableName {
                            IsSelected = true,
                            Name = item.TableName
                        });
                    }
                    break;
                case DataSources.Xml1S:
                    // The keys of TablesInXml become the row names, and the dictionary is kept in
                    // the field for step 2.
                    XmlProceed xmlProceed = new XmlProceed(SelectedPath);
                    this.tables = xmlProceed.TablesInXml;
                    foreach (var table in this.tables) {
                        TableNames.Add(new TableName {
                            IsSelected = true,
                            Name = table.Key
                        });
                    }
                    break;
                default:
                    // Opens the connection only to read the schema. The using block closes it
                    // before step 2, which keeps just the connection string.
                    using (OleDbConnection conn = new OleDbConnection(oleConnectionStringBuilder.ConnectionString)) {
                        conn.Open();
                        // The restriction array leaves catalog, schema and name open and sets the
                        // table type to "TABLE", so views and system tables are left out.
                        DataTable dataTable = conn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables,
                            new object[] {null, null, null, "TABLE"});

                        // When no schema rows come back, the list stays empty and the wizard still
                        // moves on to step 2.
                        if (dataTable != null) {
                            foreach (DataRow item in dataTable.Rows) {
                                TableNames.Add(new TableName {
                                    IsSelected = true,
                                    Name = item["TABLE_NAME"].ToString()
                                });
                            }
                        }
                    }
                    break;
            }
        }
    }
}
