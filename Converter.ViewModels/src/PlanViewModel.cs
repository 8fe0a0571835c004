/*
 * Edits and runs a plan: an ordered list of plan items, each holding its own actions, which are
 * SQL script files or table imports. The plan list comes from the shared Config instance.
 * Selecting a plan item swaps ActionItems to that item's collection, and the Is...Enabled flags
 * are re-announced whenever a collection or selection changes. Confirmations, messages and other
 * windows are requested through Messenger, while file pickers are opened here directly.
 * ExecuteCommand starts a BackgroundWorker whose DoWork runs the checked actions of checked plan
 * items in order, updating item states and progress, and stops at the first failure unless script
 * errors may continue.
 */
using Converter.Common;
using Converter.Common.Definitions;
using Converter.Configuration;
using Converter.Import;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Windows;
using System.Windows.Threading;

namespace Converter.ViewModels
{
    public class PlanViewModel : ViewModelBase
    {
        private System.Collections.ObjectModel.ObservableCollection<PlanItem> planItems;

        /// <summary>
        /// Setting this replaces only the reference; the CollectionChanged handler hooked in the
        /// constructor stays on the collection it was attached to.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<PlanItem> PlanItems
        {
            get
            {
                return planItems;
            }
            set
            {
                planItems = value;
                RaisePropertyChanged("PlanItems");
            }
        }

        private PlanItem selectedPlanItem;
        /// <summary>
        /// The setter does not load the item's actions into ActionItems; PlanItemChanged does that.
        /// </summary>
        public PlanItem SelectedPlanItem
        {
            get
            {
                return selectedPlanItem;
            }
            set
            {
                selectedPlanItem = value;
                RaisePropertyChanged("SelectedPlanItem");
            }
        }

        private System.Collections.ObjectModel.ObservableCollection<ActionItem> actionItems;

        /// <summary>
        /// Points at the selected plan item's own collection, so adding, moving or removing here
        /// changes that plan item directly. It is null after a config load or a delete-all until
        /// PlanItemChanged runs again.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<ActionItem> ActionItems
        {
            get
            {
                return actionItems;
            }
            set
            {
                actionItems = value;
                RaisePropertyChanged("ActionItems");
            }
        }

        private ActionItem selectedActionItem;
        /// <summary>
        /// DoWork also sets this to the action being run, so the selection follows execution.
        /// </summary>
        public ActionItem SelectedActionItem
        {
            get
            {
                return selectedActionItem;
            }
            set
            {
                selectedActionItem = value;
                RaisePropertyChanged("SelectedActionItem");
            }
        }

        private int currentProgress;
        /// <summary>
        /// Counts finished actions in the current run. A change is raised only when the value
        /// differs, and the private setter means only this class moves it.
        /// </summary>
        public int CurrentProgress
        {
            get
            {
                return currentProgress;
            }
            private set
            {
                if (currentProgress != value)
                {
                    currentProgress = value;
                    RaisePropertyChanged("CurrentProgress");
                }
            }
        }

        private int maxProgress;
        /// <summary>
        /// Total of checked actions in checked plan items, recounted at the start of each run.
        /// </summary>
        public int MaxProgress
        {
            get
            {
                return maxProgress;
            }
            private set
            {
                if (maxProgress != value)
                {
                    maxProgress = value;
                    RaisePropertyChanged("MaxProgress");
                }
            }
        }

        /// <summary>
        /// Stored on config rather than in a field. ExecuteScript reads it to decide whether a
        /// failed SQL block ends the action or is skipped.
        /// </summary>
        public bool ContinueWithErrors
        {
            get
            {
                return config.ContinueWithErrors;
            }

            set
            {
                if (config.ContinueWithErrors != value)
                {
                    config.ContinueWithErrors = value;
                    RaisePropertyChanged("ContinueWithErrors");
                }
            }
        }

        private bool isExecuting;
        /// <summary>
        /// True while DoWork is running a plan and cleared in RunWorkerCompleted. ShowErrorMessage
        /// sends nothing while it is set.
        /// </summary>
        public bool IsExecuting
        {
            get
            {
                return isExecuting;
            }
            set
            {
                isExecuting = value;
                RaisePropertyChanged("IsExecuting");
            }
        }

        /// <summary>
        /// Each command is created once in InitializingRelayCommands without a canExecute delegate;
        /// the Is...Enabled properties carry enablement instead.
        /// </summary>
        public RelayCommand PlanItemChangedCommand { get; set; }
        public RelayCommand ExecuteCommand { get; set; }
        public RelayCommand AddPlanItemCommand { get; set; }
        public RelayCommand DeletePlanItemCommand { get; set; }
        public RelayCommand CancelCommand { get; set; }
        public RelayCommand AddScriptCommand { get; set; }
        public RelayCommand AddImportCommand { get; set; }
        public RelayCommand MoveUpPlanItemCommand { get; set; }
        public RelayCommand MoveDownPlanItemCommand { get; set; }
        public RelayCommand MoveDownActionItemCommand { get; set; }
        public RelayCommand MoveUpActionItemCommand { get; set; }
        public RelayCommand OpenVariablesCommand { get; set; }
        public RelayCommand SaveConfigCommand { get; set; }
        public RelayCommand OpenConfigCommand { get; set; }
        public RelayCommand DeleteAllPlanItemCommand { get; set; }
        public RelayCommand DeleteActionItemCommand { get; set; }
        public RelayCommand DeleteAllActionItemCommand { get; set; }
        public RelayCommand ActionItemChangedCommand { get; set; }
        public RelayCommand ShowErrorMessageCommand { get; set; }
        public RelayCommand OpenJournalCommand { get; set; }

        /// <summary>
        /// Enabled unless the selected plan item is first. Moves and deletions raise
        /// CollectionChanged, which re-announces this flag and the other plan flags.
        /// </summary>
        public bool IsMoveUpPlanItemEnabled
        {
            get
            {
                if (SelectedPlanItem == null)
                {
                    return false;
                }

                return PlanItems.IndexOf(SelectedPlanItem) != 0;
            }
        }

        /// <summary>
        /// Compares against Count - 1: with three items, index 2 is last and disables the move.
        /// </summary>
        public bool IsMoveDownPlanItemEnabled
        {
            get
            {
                if (SelectedPlanItem == null)
                {
                    return false;
                }

                return PlanItems.IndexOf(SelectedPlanItem) != (PlanItems.Count - 1);
            }
        }

        public bool IsDeletePlanItemEnabled
        {
            get
            {
                if (SelectedPlanItem == null)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Reads PlanItems without a null check, unlike the action flags below, because ActionItems
        /// can be null.
        /// </summary>
        public bool IsDeleteAllPlanItemEnabled
        {
            get
            {
                if (PlanItems.Count == 0)
                {
                    return false;
                }

                return true;
            }
        }

        public bool IsMoveUpActionItemEnabled
        {
            get
            {
                if (SelectedActionItem == null)
                {
                    return false;
                }

                return ActionItems.IndexOf(SelectedActionItem) != 0;
            }
        }

        public bool IsMoveDownActionItemEnabled
        {
            get
            {
                if (SelectedActionItem == null)
                {
                    return false;
                }

                return ActionItems.IndexOf(SelectedActionItem) != (ActionItems.Count - 1);
            }
        }

        public bool IsDeleteActionItemEnabled
        {
            get
            {
                return SelectedActionItem != null;
            }
        }

        /// <summary>
        /// Checks for null because ActionItems is set to null after loading a config or deleting
        /// all plan items.
        /// </summary>
        public bool IsDeleteAllActionItemEnabled
        {
            get
            {
                return ActionItems != null && ActionItems.Count != 0;
            }
        }

        private bool isStopButtonEnabled;
        /// <summary>
        /// Cleared by Cancel so the stop request is not repeated, and set again when a run starts
        /// or when DoWork notices the cancellation.
        /// </summary>
        public bool IsStopButtonEnabled
        {
            get
            {
                return isStopButtonEnabled;
            }

            set
            {
                isStopButtonEnabled = value;
                RaisePropertyChanged("IsStopButtonEnabled");
            }
        }

        /// <summary>
        /// Shared configuration from Config.Instance. It holds the plan list, variables, connection
        /// strings and ContinueWithErrors.
        /// </summary>
        private readonly Config config;
        /// <summary>
        /// Runs DoWork off the UI thread. Cancellation is cooperative: it is checked between
        /// actions and between SQL blocks.
        /// </summary>
        private readonly BackgroundWorker worker;

        public PlanViewModel()
        {
            config = Config.Instance;

            // Hooking the plan list here keeps the plan flags current after adds, moves, deletes
            // and clears.
            PlanItems = config.PlanItems;
            PlanItems.CollectionChanged += PlanItemsCollectionChanged;
            // Overwrites config.ContinueWithErrors with true each time a view model is created.
            ContinueWithErrors = true;
            IsStopButtonEnabled = true;
            // Initial maximum; DoWork replaces it with the number of checked actions.
            MaxProgress = 100;

            worker = new BackgroundWorker();
            worker.DoWork += DoWork;
            worker.ProgressChanged += ProgressChanged;
            worker.RunWorkerCompleted += RunWorkerCompleted;
            // WorkerSupportsCancellation must be true for Cancel to call CancelAsync, which
            // otherwise throws.
            worker.WorkerSupportsCancellation = true;

            InitializingRelayCommands();
        }

        /// <summary>
        /// Fires for every add, remove, move or clear on the plan list. It re-raises all four plan
        /// flags because they depend on positions and count, not only on the selection.
        /// </summary>
        private void PlanItemsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            RaisePropertyChanged("PlanItems");

            RaisePropertyChanged("IsMoveUpPlanItemEnabled");
            RaisePropertyChanged("IsMoveDownPlanItemEnabled");
            RaisePropertyChanged("IsDeletePlanItemEnabled");
            RaisePropertyChanged("IsDeleteAllPlanItemEnabled");
        }

        /// <summary>
        /// Ignores its arguments, so PlanItemChanged can call it with nulls to refresh the action
        /// flags after swapping collections.
        /// </summary>
        private void ActionItemsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            RaisePropertyChanged("ActionItems");

            RaisePropertyChanged("IsMoveUpActionItemEnabled");
            RaisePropertyChanged("IsMoveDownActionItemEnabled");
            RaisePropertyChanged("IsDeleteActionItemEnabled");
            RaisePropertyChanged("IsDeleteAllActionItemEnabled");
        }

        private void InitializingRelayCommands()
        {
            // RunWorkerAsync throws while a run is in progress, so the IsBusy check turns a
            // repeated click into a no-op.
            ExecuteCommand = new RelayCommand(() => { if (!worker.IsBusy) worker.RunWorkerAsync(); });
            PlanItemChangedCommand = new RelayCommand(PlanItemChanged);
            AddPlanItemCommand = new RelayCommand(AddPlanItem);
            DeletePlanItemCommand = new RelayCommand(DeletePlanItem);
            CancelCommand = new RelayCommand(Cancel);
            AddScriptCommand = new RelayCommand(AddScript);
            AddImportCommand = new RelayCommand(AddImport);
            MoveDownPlanItemCommand = new RelayCommand(MoveDownPlanItem);
            MoveUpPlanItemCommand = new RelayCommand(MoveUpPlanItem);

            MoveDownActionItemCommand = new RelayCommand(MoveDownActionItem);
            MoveUpActionItemCommand = new RelayCommand(MoveUpActionItem);
            OpenVariablesCommand = new RelayCommand(OpenVariables);
            SaveConfigCommand = new RelayCommand(SaveConfig);
            OpenConfigCommand = new RelayCommand(OpenConfig);
            DeleteAllPlanItemCommand = new RelayCommand(DeleteAllPlanItem);
            DeleteActionItemCommand = new RelayCommand(DeleteActionItem);
            DeleteAllActionItemCommand = new RelayCommand(DeleteAllActionItem);
            ActionItemChangedCommand = new RelayCommand(ActionItemChanged);
            ShowErrorMessageCommand = new RelayCommand(ShowErrorMessage);
            OpenJournalCommand = new RelayCommand(OpenJournal);
        }

        private void ShowErrorMessage()
        {
            if (SelectedActionItem == null) return;
            // Sends the error text with the ShowErrorMessageView token. Nothing is sent during a
            // run or when the text is null or empty.
            if (!string.IsNullOrEmpty(SelectedActionItem.ErrorText) && !IsExecuting)
            {
                Messenger.Default.Send(new NotificationMessage<string>(this, SelectedActionItem.ErrorText, "ShowErrorMessageView"));
            }
        }

        private void DeleteActionItem()
        {
            if (SelectedActionItem == null) return;

            var currentIndex = ActionItems.IndexOf(SelectedActionItem);

            // The selection moves to a neighbour before removal, so currentIndex still points at
            // the item being removed. Example: with actions A, B and C, deleting B at index 1
            // selects A; deleting A at index 0 selects B; deleting the only action leaves no
            // selection.
            if (ActionItems.Count == 1)
            {
                SelectedActionItem = null;
            }
            else
            {
                SelectedActionItem = currentIndex == 0 ? ActionItems[currentIndex + 1] : ActionItems[currentIndex - 1];
            }

            ActionItems.RemoveAt(currentIndex);
        }

        private void DeleteAllActionItem()
        {
            // Only asks for confirmation; the list is cleared in
            // DeleteActionItemDialogMessageCallback, and only on a Yes answer.
            var dialog = new DialogMessage(this, "Удалить все действия в этом пункте плана?", DeleteActionItemDialogMessageCallback)
            {
                Icon = MessageBoxImage.Question,
                Caption = "Подтвердите удаление",
                Button = MessageBoxButton.YesNo
            };

            Messenger.Default.Send(dialog);
        }

        private void DeleteActionItemDialogMessageCallback(MessageBoxResult result)
        {
            if (result == MessageBoxResult.Yes)
            {
                // The selection is cleared first so it does not keep pointing at an action that
                // has left the list.
                SelectedActionItem = null;
                ActionItems.Clear();
            }
        }

        private void SaveConfig()
        {
            // Any exception in this block, from the dialog or from writing the file, ends in the
            // same warning message instead of propagating.
            try
            {
                var savingWindow = new SaveFileDialog()
                {
                    InitialDirectory = Environment.CurrentDirectory,
                    Filter = "Файл конфигурации (*.xml)|*.xml",
                    FileName = "config.xml"
                };

                // ShowDialog returns a nullable bool, so comparing with true treats a cancelled or
                // closed dialog as no save.
                if (savingWindow.ShowDialog() == true)
                {
                    config.SaveConfig(savingWindow.FileName);

                    var dialog = new DialogMessage(this, "Конфигурация сохранена в файл " + savingWindow.FileName, null)
                    {
                        Icon = MessageBoxImage.Information,
                        Caption = string.Empty,
                    };

                    Messenger.Default.Send(dialog);
                }
            }
            catch 
            {
                var dialog = new DialogMessage(this, "Конфигурация не была сохранена", null)
                {
                    Icon = MessageBoxImage.Warning,
                    Caption = "Ошибка",
                };

                Messenger.Default.Send(dialog);
            }
        }

        private void OpenConfig()
        {
            try
            {
                var loadingWindow = new OpenFileDialog()
                {
                    InitialDirectory = Environment.CurrentDirectory,
                    Filter = "Файл конфигурации (*.xml)|*.xml",
                    FileName = "config.xml"
                };

                if (loadingWindow.ShowDialog() == true)
                {
                    // Selection and ActionItems are cleared before loading so the previous plan's
                    // actions are not shown. Selecting the first item afterwards does not fill
                    // ActionItems by itself.
                    SelectedPlanItem = null;
                    ActionItems = null;
                    config.LoadConfig(loadingWindow.FileName);
                    if (PlanItems.Count > 0)
                    {
                        SelectedPlanItem = PlanItems[0];
                    }

                    var dialog = new DialogMessage(this, "Конфигурация загружена", null)
                    {
                        Icon = MessageBoxImage.Information,
                        Caption = string.Empty,
                    };

                    Messenger.Default.Send(dialog);
                }
            }
            catch
            {
                var dialog = new DialogMessage(this, "Конфигурация не была загружена", null)
                {
                    Icon = MessageBoxImage.Warning,
                    Caption = "Ошибка",
                };

                Messenger.Default.Send(dialog);
            }
        }

        private void OpenVariables()
        {
            // OpenVariables and OpenJournal only send a notification token; whatever listens on
            // the Messenger opens the window.
            Messenger.Default.Send(new NotificationMessage(this, "ShowVariablesView"));
        }

        private void OpenJournal()
        {
            Messenger.Default.Send(new NotificationMessage(this, "ShowJournalView"));
        }

        private void MoveUpPlanItem()
        {
            var currentIndex = PlanItems.IndexOf(SelectedPlanItem);

            // Index 0 stays in place. Otherwise the item swaps with the one above, and
            // ObservableCollection.Move raises CollectionChanged, which refreshes the move flags.
            if (currentIndex > 0)
            {
                PlanItems.Move(currentIndex, currentIndex - 1);
            }
        }

        private void MoveDownPlanItem()
        {
            var currentIndex = PlanItems.IndexOf(SelectedPlanItem);

            // Moves one place down unless the item is already last. With four items, index 3 stays
            // put.
            if (currentIndex < PlanItems.Count - 1)
            {
                PlanItems.Move(currentIndex, currentIndex + 1);
            }
        }

        private void MoveUpActionItem()
        {
            var currentIndex = ActionItems.IndexOf(SelectedActionItem);

            if (currentIndex > 0)
            {
                ActionItems.Move(currentIndex, currentIndex - 1);
            }

            // Raised even when nothing moved, so bindings to ActionItems refresh after every move
            // request.
            RaisePropertyChanged("ActionItems");
        }

        private void MoveDownActionItem()
        {
            var currentIndex = ActionItems.IndexOf(SelectedActionItem);

            if (currentIndex < ActionItems.Count - 1)
            {
                ActionItems.Move(currentIndex, currentIndex + 1);
            }

            RaisePropertyChanged("ActionItems");
        }

        private void AddImport()
        {
            // The current plan item is stored on config before ShowAddImportView is sent; the
            // message itself carries no selection.
            config.SelectedPlanItem = SelectedPlanItem;
            Messenger.Default.Send(new NotificationMessage(this, "ShowAddImportView"));
        }

        private void AddScript()
        {
            // Without a selected plan item there is no action list to add to.
            if (SelectedPlanItem == null) return;

            var openFileDialog = new OpenFileDialog
            {
                InitialDirectory = Environment.CurrentDirectory,
                Filter = "Скрипты SQL Server|*.sql",
                Multiselect = true
            };

            if (openFileDialog.ShowDialog() == true)
            {
                string[] pathNames = openFileDialog.FileNames;
                string[] safeNames = openFileDialog.SafeFileNames;

                // Adds one Query action per chosen file. Name is the file name at the same
                // position in SafeFileNames, and Query keeps the full path, so "C:\s\a.sql" gives
                // Name "a.sql".
                foreach (var fileName in pathNames)
                {
                    var actionItem = new ActionItem
                    {
                        Checked = true,
                        Name = safeNames[Array.IndexOf(pathNames, fileName)],
                        Type = ActionTypes.Query,
                        Query = fileName
                    };

                    ActionItems.Add(actionItem);
                }
            }
        }

        private void Cancel()
        {
            // The stop button is disabled first so the request is not repeated. CancelAsync only
            // sets CancellationPending, and DoWork, Import and ExecuteScript stop at their next
            // check.
            IsStopButtonEnabled = false;
            worker.CancelAsync();
        }

        private void AddPlanItem()
        {
            // The number comes from the current count, not from existing names. With two items the
            // new one is "Пункт 3", and after deletions a name can repeat.
            var planItem = new PlanItem
            {
                Name = "Пункт " + (PlanItems.Count + 1),
                Checked = true
            };

            PlanItems.Add(planItem);
            SelectedPlanItem = planItem;
        }

        private void DeletePlanItem()
        {
            if (SelectedPlanItem == null) return;

            var dialog = new DialogMessage(this, "Удалить выбранный пункт плана?", DeletePlanItemDialogMessageCallback)
            {
                Icon = MessageBoxImage.Question,
                Caption = "Подтвердите удаление",
                Button = MessageBoxButton.YesNo
            };

            Messenger.Default.Send(dialog);
        }

        private void DeletePlanItemDialogMessageCallback(MessageBoxResult result)
        {
            if (result == MessageBoxResult.Yes)
            {
                var currentIndex = PlanItems.IndexOf(SelectedPlanItem);

                // Uses the same neighbour-first selection as DeleteActionItem: the next item when
                // the first is deleted, otherwise the previous one, and none when it was the only
                // item.
                if (PlanItems.Count == 1)
                {
                    SelectedPlanItem = null;
                }
                else
                {
                    SelectedPlanItem = currentIndex == 0 ? PlanItems[currentIndex + 1] : PlanItems[currentIndex - 1];
                }

                PlanItems.RemoveAt(currentIndex);
            }
        }

        private void DeleteAllPlanItem()
        {
            var dialog = new DialogMessage(this, "Удалить все пункты плана?", DeleteAllPlanItemDialogMessageCallback)
            {
                Icon = MessageBoxImage.Question,
                Caption = "Подтвердите удаление",
                Button = MessageBoxButton.YesNo
            };

            Messenger.Default.Send(dialog);
        }

        private void DeleteAllPlanItemDialogMessageCallback(MessageBoxResult result)
        {
            if (result == MessageBoxResult.Yes)
            {
                // ActionItems is nulled along with the selection, since it points into a plan item
                // that is about to be removed.
                SelectedPlanItem = null;
                ActionItems = null;
                PlanItems.Clear();
            }
        }

        private void PlanItemChanged()
        {
            if (SelectedPlanItem == null) return;

            // Points ActionItems at the selected plan item's own collection so edits go straight
            // to that item.
            ActionItems = SelectedPlanItem.ActionItems;
            // Removed first so that selecting the same item again does not subscribe twice.
            ActionItems.CollectionChanged -= ActionItemsCollectionChanged;
            ActionItems.CollectionChanged += ActionItemsCollectionChanged;
            // Called directly to refresh the four action flags for the new collection, since no
            // collection change has happened yet.
            ActionItemsCollectionChanged(null, null);
            RaisePropertyChanged("IsDeletePlanItemEnabled");
            RaisePropertyChanged("IsMoveUpPlanItemEnabled");
            RaisePropertyChanged("IsMoveDownPlanItemEnabled");
        }

        private void ActionItemChanged()
        {
            if(SelectedActionItem == null) return;

            // Re-announces the flags that depend on the selected action's position. A cleared
            // selection is skipped.
            RaisePropertyChanged("IsDeleteActionItemEnabled");
            RaisePropertyChanged("IsMoveUpActionItemEnabled");
            RaisePropertyChanged("IsMoveDownActionItemEnabled");
        }

        #region BackgroundWorker
        private void ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Copies the reported percentage as it is; elsewhere DoWork and the run methods set
            // CurrentProgress directly.
            CurrentProgress = e.ProgressPercentage;
        }

        private void RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs after DoWork returns. Only exceptions that escape DoWork reach e.Error, since
            // action errors are caught inside it.
            IsExecuting = false;
            if (e.Error != null) ErrorHandler.Handle(e.Error.Message);
        }

        private void DoWork(object sender, DoWorkEventArgs e)
        {
            // Without a temporary database connection string the run ends at once, before
            // IsExecuting is set.
            if (config.TempDbConnectionString == null) return;

            IsExecuting = true;
            CurrentProgress = 0;
            IsStopButtonEnabled = true;

            LogWriter.AddRecordToLog("Начало выполнения плана. SQL сервер: " + config.TempDbConnectionStringBuilder.DataSource +
                ", временная БД: " + config.TempDbConnectionStringBuilder.InitialCatalog + ", рабочая БД: " + config.WorkDbConnectionStringBuilder.InitialCatalog);

            // Recounted per run. Example: plans with 3 and 2 checked actions plus an unchecked
            // plan with 4 give 5.
            MaxProgress = 0;

            // Every plan item is reset to ReadyForWork, but actions are reset only inside checked
            // plan items, so unchecked plans keep their action states from earlier runs.
            foreach (PlanItem planItem in PlanItems)
            {
                planItem.State = ItemStates.ReadyForWork;
                if (planItem.Checked)
                {
                    foreach (ActionItem actionItem in planItem.ActionItems)
                    {
                        actionItem.State = ItemStates.ReadyForWork;
                        if (actionItem.Checked)
                            MaxProgress += 1;
                    }
                }
            }

            foreach (PlanItem planItem in PlanItems)
            {
                if (planItem.Checked)
                {
                    // Selecting the running plan item and its actions lets the view follow
                    // progress; the explicit raises repeat what the setters already send.
                    SelectedPlanItem = planItem;
                    ActionItems = planItem.ActionItems;

                    RaisePropertyChanged("SelectedPlanItem");
                    RaisePropertyChanged("ActionItems");

                    planItem.State = ItemStates.Working;

                    foreach (ActionItem actionItem in planItem.ActionItems)
                    {
                        if (actionItem.Checked)
                        {
                            // Cancellation is checked before each checked action. Returning here
                            // leaves this plan item in the Working state and re-enables the stop
                            // button.
                            if (worker.CancellationPending)
                            {
                                IsStopButtonEnabled = true;
                                return;
                            }

                            SelectedActionItem = actionItem;
                            RaisePropertyChanged("SelectedActionItem");
                            actionItem.State = ItemStates.Working;
                            try
                            {

                                switch (actionItem.Type)
                                {
                                    case ActionTypes.Import:
                                        // A false result ends the whole run. Import returns false
                                        // on any error; ExecuteScript returns false on
                                        // cancellation or when a SQL error must not be skipped.
                                        if (!Import(actionItem, planItem.Name)) return;
                                        break;
                                    case ActionTypes.Query:
                                        // Blocks are rebuilt from Query on every run, just before
                                        // execution.
                                        actionItem.QueryBlocks = Utils.SeparateScriptToBlocks(actionItem.Query);

                                        if (!ExecuteScript(actionItem, planItem.Name)) return;
                                        break;
                                }

                            }
                            catch (Exception ex)
                            {
                                // Exceptions from splitting the script, or any that escape Import
                                // or ExecuteScript, mark both the action and its plan item as
                                // failed and end the run.
                                actionItem.State = ItemStates.WorkedWithError;
                                planItem.State = ItemStates.WorkedWithError;
                                actionItem.ErrorText = ex.Message;
                                ErrorHandler.Handle(ex.Message);
                                return;
                            }

                            // ExecuteScript can return true after skipping failed blocks, with the
                            // action already marked WorkedWithError; that state is kept.
                            if (actionItem.State != ItemStates.WorkedWithError)
                                actionItem.State = ItemStates.WorkedWithoutError;
                        }

                    }
                    // Any failed action marks the plan item failed. The scan also covers unchecked
                    // actions, but those were reset to ReadyForWork at the start of the run.
                    foreach (ActionItem actionItem in planItem.ActionItems)
                    {
                        if (actionItem.State == ItemStates.WorkedWithError)
                            planItem.State = ItemStates.WorkedWithError;
                    }

                    if (planItem.State != ItemStates.WorkedWithError)
                        planItem.State = ItemStates.WorkedWithoutError;
                }
            }
        }

        private bool Import(ActionItem currentAction, string planName)
        {
            try
            {
                LogWriter.AddRecordToLog(string.Format("Импорт таблицы {0} (Источник данных - {1}, пункт: {2})",
                    currentAction.TableName, currentAction.DataSource, planName));

                // Chooses the importer by data source: Xml and Xml1S have their own classes, and
                // every other source goes through ImportOle.
                if (currentAction.DataSource == DataSources.Xml)
                {
                    var import = new ImportXml(currentAction);
                    import.Import();
                }
                else if (currentAction.DataSource == DataSources.Xml1S)
                {
                    var import = new Import1SXml(currentAction);
                    import.Import();
                }
                else
                {
                    var import = new ImportOle(currentAction);
                    import.Import();
                }

                // Progress counts only completed actions; the step is not counted when a
                // cancellation is pending.
                if (!worker.CancellationPending)
                    CurrentProgress += 1;
            }
            catch (Exception ex)
            {
                // Import errors stop the run whatever ContinueWithErrors says. The full exception
                // text, not only its message, goes to ErrorHandler.
                currentAction.State = ItemStates.WorkedWithError;
                var errorMessage = string.Format("Ошибка импорта: {0}", ex);
                ErrorHandler.Handle(errorMessage, currentAction);
                return false;
            }

            return true;
        }

        private bool ExecuteScript(ActionItem currentAction, string planName)
        {
            try
            {
                LogWriter.AddRecordToLog(string.Format("Выполнение скрипта {0} (Действие: {1}, пункт: {2})",
                        currentAction.Query, currentAction.Name, planName));
                // One command and one connection serve every block of the script. Both are
                // disposed when the using ends, including on the early returns inside the loop.
                using (var command = new SqlCommand())
                using (var tempDbConnection = new SqlConnection(config.TempDbConnectionStringBuilder.ConnectionString))
                {
                    // Cached delegate for CREATE_VARIABLE blocks. It captures the statement
                    // variable rather than its value, so reusing it on later blocks still passes
                    // the current statement.
                    Action function = null;

                    tempDbConnection.Open();

                    string statement = string.Empty;
                    foreach (string rawStatement in currentAction.QueryBlocks)
                    {
                        try
                        {
                            // Checked before each block, so cancelling stops between blocks; a
                            // block already sent runs to its end.
                            if (worker.CancellationPending)
                            {
                                return false;
                            }

                            // Assigned before any processing, so the error report below still
                            // shows the raw block if replacing variables fails.
                            statement = rawStatement;

                            if (string.IsNullOrEmpty(rawStatement.Trim()))
                            {
                                continue;
                            }

                            // The trailing separator is stripped only when the block ends in
                            // uppercase "GO" on a line of its own, compared ordinally. The last two
                            // characters are dropped, so "SELECT 1\r\nGO" becomes "SELECT 1\r\n". A
                            // lowercase "go" or trailing whitespace after GO is left in the text.
                            if (rawStatement.EndsWith("\nGO", StringComparison.Ordinal))
                            {
                                statement = rawStatement.Remove(rawStatement.Length - 2);
                            }

                            // Variables are replaced before the CREATE_VARIABLE check, so the
                            // check sees the substituted text.
                            statement = Utils.ReplaceVariables(statement, config.Variables);

                            // Detects a CREATE_VARIABLE directive from the first word of the
                            // trimmed statement, compared in uppercase, so "create_variable X ..."
                            // matches. A bare "CREATE_VARIABLE" with no space fails the spaceIndex
                            // > 0 test and goes to SQL Server as ordinary text.
                            var spaceIndex = statement.Trim().IndexOf(' ');
                            if (spaceIndex > 0 && statement.Trim().Remove(spaceIndex).ToUpper() == "CREATE_VARIABLE")
                            {
                                // Runs config.CreateNewVariable synchronously on the UI thread's
                                // dispatcher at Send priority, so the worker thread waits for it
                                // before the next block.
                                Dispatcher.FromThread(Application.Current.Dispatcher.Thread).Invoke
                                    (DispatcherPriority.Send, function ?? (function = () => config.CreateNewVariable(tempDbConnection, statement.Trim())));
                            }
                            else
                            {
                                command.Connection = tempDbConnection;
                                command.CommandText = statement;
                                // A timeout of 0 lets a block run with no time limit.
                                command.CommandTimeout = 0;
                                command.ExecuteNonQuery();
                            }
                        }
                        catch (Exception ex)
                        {
                            currentAction.State = ItemStates.WorkedWithError;

                            // SQL and format errors are reported with the first ten rows of the
                            // failing statement. With ContinueWithErrors the next block runs and
                            // the action stays marked failed; otherwise the action stops here.
                            if (ex is FormatException || ex is SqlException)
                            {
                                var topTenRows = Utils.GetTopTenRows(statement);
                                var errorMessage = string.Format("Ошибка: {0}\r\n\r\nПервые 10 строк запроса: \r\n{1}", ex, topTenRows);
                                ErrorHandler.Handle(errorMessage, currentAction);

                                if (ContinueWithErrors)
                                {
                                    continue;
                                }
                                return false;
                            }
                            // Any other exception is logged and rethrown to the outer catch, which
                            // reports it and returns false.
                            LogWriter.AddRecordToLog(ex.ToString());
                            throw;
                        }
                    }
                }

                // Also reached after skipped block errors, so a script with failed blocks still
                // advances progress by one.
                if (!worker.CancellationPending)
                    CurrentProgress += 1;
            }
            catch (Exception ex)
            {
                currentAction.State = ItemStates.WorkedWithError;
                var errorMessage = string.Format("Ошибка: {0}", ex);
                ErrorHandler.Handle(errorMessage, currentAction);
                return false;
            }
            return true;
        }
        #endregion
    }
}
