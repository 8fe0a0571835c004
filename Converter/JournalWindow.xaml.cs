using System.Windows;
using Converter.ViewModels;
using GalaSoft.MvvmLight.Messaging;

namespace Converter
{
    /// <summary>
    /// Журнал над JournalViewModel; "ShowSubJournalView" opens one table's rows.
    /// </summary>
    public partial class JournalWindow : Window
    {
        private readonly JournalViewModel viewModel;

        public JournalWindow()
        {
            InitializeComponent();
            this.viewModel = new JournalViewModel();
            this.DataContext = this.viewModel;

            Messenger.Default.Register<NotificationMessage<SubJournalViewModel>>(this, msg =>
            {
                if (msg.Notification == "ShowSubJournalView")
                {
                    new SubJournalWindow(msg.Content) { Owner = this }.ShowDialog();
                }
            });
            this.Closed += (sender, e) => Messenger.Default.Unregister(this);
        }

        /// <summary>
        /// The button and a double click open the selected row's table; with no row selected nothing happens.
        /// </summary>
        private void OpenSubJournal(object sender, RoutedEventArgs e)
        {
            if (this.viewModel.SelectedJournalRow != null)
            {
                this.viewModel.OpenSubJournalCommand.Execute(null);
            }
        }
    }
}
