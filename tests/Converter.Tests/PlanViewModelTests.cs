/*
 * Drives PlanViewModel only through its commands and properties, with Config.Instance as the
 * shared plan store. The constructor empties the plan and points both connection strings at the
 * server, so each test starts from an empty plan. ExecuteCommand works in the background. The
 * execute test therefore waits on a ManualResetEventSlim, which the PropertyChanged handler sets
 * once IsExecuting turns false, and only then inspects table counts, action states and progress.
 * AddDataSourceViewModelTests needs no database and sits outside the collection.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using Converter.Common;
using Converter.Common.Definitions;
using Converter.Configuration;
using Converter.ViewModels;
using Xunit;

namespace Converter.Tests
{
    /// <summary>
    /// The plan window's work through PlanViewModel's own commands; the plan runs on the SQL Server stand-in.
    /// </summary>
    [Collection("StandIn")]
    public class PlanViewModelTests
    {
        private readonly StandInServer server;

        public PlanViewModelTests(StandInServer server)
        {
            this.server = server;
            Config.Instance.PlanItems.Clear();
            Config.Instance.TempDbConnectionString = server.TempDb;
            Config.Instance.WorkDbConnectionString = server.ConnectionString("ConverterWork");
        }

        /// <summary>
        /// Reads plain.xml afresh on each call, so every action gets its own DataTable; a name that
        /// is not in the file leaves Data null.
        /// </summary>
        private static ActionItem XmlImport(string tableName)
        {
            var dataSet = new DataSet();
            dataSet.ReadXml(TestData.Path("plain.xml"));
            return new ActionItem
            {
                Checked = true, Type = ActionTypes.Import, DataSource = DataSources.Xml, TableName = tableName,
                ConnectionString = TestData.Path("plain.xml"), Data = dataSet.Tables[tableName]
            };
        }

        /// <summary>
        /// A missing table makes ExecuteScalar throw SqlException, which the tests use to prove a
        /// table was never created.
        /// </summary>
        private long Count(string table)
        {
            using (var connection = new SqlConnection(this.server.TempDb))
            {
                connection.Open();
                return (long)new SqlCommand("SELECT COUNT(*) FROM dbo.[" + table + "]", connection).ExecuteScalar();
            }
        }

        [Fact]
        public void ExecuteImportsCheckedActionsInOrderAndStopsAtTheFirstFailure()
        {
            const string catalog = "CatalogObject.Контрагенты";
            var tables = new XmlProceed(TestData.Path("export1s.xml")).TablesInXml;
            var planItem = new PlanItem { Name = "Пункт 1", Checked = true };
            planItem.ActionItems.Add(new ActionItem
            {
                Checked = true, Type = ActionTypes.Import, DataSource = DataSources.Xml1S, TableName = catalog,
                ConnectionString = TestData.Path("export1s.xml"), Data = tables[catalog]
            });
            planItem.ActionItems.Add(XmlImport("Item"));
            // Pointing at missing.xml makes this third action the one expected to fail, with an
            // error text that starts with Ошибка импорта.
            planItem.ActionItems.Add(new ActionItem
            {
                Checked = true, Type = ActionTypes.Import, DataSource = DataSources.Xml1S, TableName = "CatalogObject.Номенклатура",
                ConnectionString = TestData.Path("missing.xml"), Data = tables["CatalogObject.Номенклатура"]
            });
            // This action comes after the failure, so it must stay ReadyForWork and its Unit table
            // must never appear.
            planItem.ActionItems.Add(XmlImport("Unit"));
            var notChecked = new PlanItem { Name = "Пункт 2", Checked = false };
            notChecked.ActionItems.Add(XmlImport("Unit"));
            // Pre-marked so that an untouched state proves the unchecked plan item was skipped.
            notChecked.ActionItems[0].State = ItemStates.WorkedWithoutError;
            Config.Instance.PlanItems.Add(planItem);
            Config.Instance.PlanItems.Add(notChecked);
            var viewModel = new PlanViewModel();
            var finished = new ManualResetEventSlim();
            // Subscribed before the command runs so the switch to not executing is not missed.
            viewModel.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == "IsExecuting" && !viewModel.IsExecuting)
                {
                    finished.Set();
                }
            };

            viewModel.ExecuteCommand.Execute(null);

            // ExecuteCommand returns before the plan is done; the wait gives it up to 60 seconds.
            Assert.True(finished.Wait(60000));
            // The 1C table is looked up with the dot replaced by a pipe, as the import names it.
            Assert.Equal(1L, this.Count(catalog.Replace(".", "|")));
            Assert.Equal(2L, this.Count("Item"));
            Assert.Equal(new[] { ItemStates.WorkedWithoutError, ItemStates.WorkedWithoutError, ItemStates.WorkedWithError, ItemStates.ReadyForWork },
                planItem.ActionItems.Select(a => a.State).ToArray());
            Assert.StartsWith("Ошибка импорта", planItem.ActionItems[2].ErrorText);
            // Neither the action after the failure nor the unchecked plan item ran.
            Assert.Throws<SqlException>(() => this.Count("Unit"));
            Assert.Equal(ItemStates.WorkedWithoutError, notChecked.ActionItems[0].State);
            // MaxProgress 4 matches the four actions of the checked item Пункт 1, not the five in
            // the whole plan. CurrentProgress stops at 2, the two actions that succeeded before
            // the third failed.
            Assert.Equal(2, viewModel.CurrentProgress);
            Assert.Equal(4, viewModel.MaxProgress);
        }

        [Fact]
        public void AddAndMovePlanItemsKeepTheOrderAndTheEnabledStates()
        {
            var viewModel = new PlanViewModel();
            viewModel.AddPlanItemCommand.Execute(null);
            viewModel.AddPlanItemCommand.Execute(null);
            viewModel.AddPlanItemCommand.Execute(null);

            // New items are named Пункт 1, 2 and 3 in turn, and the last one added becomes the
            // selection, so it can't move down.
            Assert.Equal(new[] { "Пункт 1", "Пункт 2", "Пункт 3" }, viewModel.PlanItems.Select(p => p.Name).ToArray());
            Assert.Same(viewModel.PlanItems[2], viewModel.SelectedPlanItem);
            Assert.False(viewModel.IsMoveDownPlanItemEnabled);

            viewModel.SelectedPlanItem = viewModel.PlanItems[0];
            Assert.False(viewModel.IsMoveUpPlanItemEnabled);
            viewModel.MoveDownPlanItemCommand.Execute(null);
            // Moving the first item down twice turns 1,2,3 into 2,1,3 and then into 2,3,1, which
            // puts it last.
            viewModel.MoveDownPlanItemCommand.Execute(null);
            Assert.Equal(new[] { "Пункт 2", "Пункт 3", "Пункт 1" }, viewModel.PlanItems.Select(p => p.Name).ToArray());
            Assert.False(viewModel.IsMoveDownPlanItemEnabled);
            Assert.True(viewModel.IsMoveUpPlanItemEnabled);

            // One move up from the end turns 2,3,1 into 2,1,3.
            viewModel.MoveUpPlanItemCommand.Execute(null);
            Assert.Equal(new[] { "Пункт 2", "Пункт 1", "Пункт 3" }, viewModel.PlanItems.Select(p => p.Name).ToArray());

            // With no action selected there is no error text to show.
            viewModel.ShowErrorMessageCommand.Execute(null);
            var planItem = viewModel.PlanItems[0];
            // Replacing the whole ActionItems collection must raise PropertyChanged for it.
            Assert.PropertyChanged(planItem, "ActionItems", () => planItem.ActionItems = new ObservableCollection<ActionItem>());
        }
    }

    public class AddDataSourceViewModelTests
    {
        [Fact]
        public void AllCheckedClickSetsEveryRowAndTellsTheView()
        {
            var wizard = new AddDataSourceViewModel();
            var table = new TableName { IsSelected = true, Name = "Item" };
            wizard.TableNames.Add(table);
            // With AreAllSelected false, the click must set the row, which starts selected, to
            // false and raise IsSelected for it.
            wizard.AreAllSelected = false;

            Assert.PropertyChanged(table, "IsSelected", () => wizard.AllCheckedClickCommand.Execute(null));
            Assert.False(table.IsSelected);
        }
    }
}
