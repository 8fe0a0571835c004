/*
 * Main window over a PlanViewModel. It listens on the MVVM Light default messenger and opens a
 * modal child window for each known notification. DialogMessage confirmations are shown as message
 * boxes, and the chosen button goes back through the message's callback. Selection and
 * double-click events are forwarded to the view model's commands.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Converter.ViewModels;
using GalaSoft.MvvmLight.Messaging;

namespace Converter
{
    /// <summary>
    /// Главное окно: план над PlanViewModel. It receives the messages that open the other windows and
    /// shows the DialogMessage confirmations.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly PlanViewModel viewModel;

        public MainWindow()
        {
            InitializeComponent();
            this.viewModel = new PlanViewModel();
            this.DataContext = this.viewModel;

            Messenger.Default.Register<NotificationMessage>(this, this.NotificationMessageReceived);
            Messenger.Default.Register<NotificationMessage<string>>(this, this.NotificationMessageWithTextReceived);
            Messenger.Default.Register<DialogMessage>(this, this.DialogMessageReceived);
            // Unregistering on Closed stops the static messenger from keeping handlers that point
            // at a closed window.
            this.Closed += (sender, e) => Messenger.Default.Unregister(this);
        }

        private void NotificationMessageReceived(NotificationMessage msg)
        {
            // A notification that matches none of these cases is ignored.
            switch (msg.Notification)
            {
                case "ShowAddImportView":
                    // ShowDialog blocks until the child window closes. The owner keeps the child
                    // above this window.
                    new AddDataSourceWindow { Owner = this }.ShowDialog();
                    break;
                case "ShowVariablesView":
                    new VariablesWindow { Owner = this }.ShowDialog();
                    break;
                case "ShowJournalView":
                    new JournalWindow { Owner = this }.ShowDialog();
                    break;
            }
        }

        private void NotificationMessageWithTextReceived(NotificationMessage<string> msg)
        {
            if (msg.Notification == "ShowErrorMessageView")
            {
                new ErrorMessageWindow(msg.Content) { Owner = this }.ShowDialog();
            }
        }

        private void DialogMessageReceived(DialogMessage msg)
        {
            // The message box is owned by this window. The button the user clicks is passed to the
            // callback, so the sender of the message decides what follows.
            var result = MessageBox.Show(this, msg.Content, msg.Caption, msg.Button, msg.Icon);
            msg.ProcessCallback(result);
        }

        private void PlanItemsSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.viewModel.PlanItemChangedCommand.Execute(null);
        }

        private void ActionItemsSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.viewModel.ActionItemChangedCommand.Execute(null);
        }

        private void ActionItemsMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double click on the list with no selected action does nothing.
            if (this.viewModel.SelectedActionItem != null)
            {
                this.viewModel.ShowErrorMessageCommand.Execute(null);
            }
        }
    }
}
