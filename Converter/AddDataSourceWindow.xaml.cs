using System.Windows;
using System.Windows.Controls;
using Converter.ViewModels;
using GalaSoft.MvvmLight.Messaging;

namespace Converter
{
    /// <summary>
    /// Мастер добавления импорта над AddDataSourceViewModel; closes on "CloseAddDataSourceView".
    /// </summary>
    public partial class AddDataSourceWindow : Window
    {
        private readonly AddDataSourceViewModel viewModel;

        public AddDataSourceWindow()
        {
            InitializeComponent();
            this.viewModel = new AddDataSourceViewModel();
            this.DataContext = this.viewModel;

            Messenger.Default.Register<NotificationMessage>(this, msg =>
            {
                if (msg.Notification == "CloseAddDataSourceView")
                {
                    this.Close();
                }
            });
            this.Closed += (sender, e) => Messenger.Default.Unregister(this);
        }

        private void SourceSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.viewModel.SelectedSourceChangedCommand.Execute(null);
            this.passwordBox.Clear();
        }

        private void PasswordChanged(object sender, RoutedEventArgs e)
        {
            this.viewModel.Password = this.passwordBox.Password;
        }

        /// <summary>
        /// The rows are refreshed after the command. A row left in edit mode by its checkbox is committed
        /// first: Refresh is not allowed during an edit, and a later commit would write the old value back.
        /// </summary>
        private void AllCheckedClick(object sender, RoutedEventArgs e)
        {
            this.tablesGrid.CommitEdit(DataGridEditingUnit.Row, true);
            this.viewModel.AllCheckedClickCommand.Execute(null);
            this.tablesGrid.Items.Refresh();
        }
    }
}
