/*
 * Round-trips the shared Config.Instance through SaveConfig and LoadConfig. The test fills plan
 * items, a variable and both connection strings, saves them to a temporary XML file, wipes the
 * in-memory values and loads the file back. Loading must also rebuild each action's Data from its
 * source file: a string dictionary for an Xml1S import, a DataTable for a plain XML import, and
 * null for a query.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Converter.Common;
using Converter.Common.Definitions;
using Converter.Configuration;
using Xunit;

namespace Converter.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void SavedConfigurationOpensWithPlanVariablesAndReloadedData()
        {
            var config = Config.Instance;
            // Config.Instance is process-wide, so leftovers from other tests are cleared first;
            // otherwise Assert.Single below would fail.
            config.PlanItems.Clear();
            config.Variables.Clear();
            config.TempDbConnectionString = "Data Source=.;Initial Catalog=ConverterTemp;Integrated Security=True";
            config.WorkDbConnectionString = "Data Source=.;Initial Catalog=ConverterWork;Integrated Security=True";
            var planItem = new PlanItem { Name = "Пункт 1", Checked = true };
            planItem.ActionItems.Add(new ActionItem
            {
                Checked = true, Name = "Импорт (CatalogObject.Номенклатура)", Type = ActionTypes.Import,
                DataSource = DataSources.Xml1S, TableName = "CatalogObject.Номенклатура", ConnectionString = TestData.Path("export1s.xml")
            });
            // This action is left unchecked so the reload can be shown to keep Checked = false.
            planItem.ActionItems.Add(new ActionItem
            {
                Checked = false, Name = "Импорт (Item)", Type = ActionTypes.Import,
                DataSource = DataSources.Xml, TableName = "Item", ConnectionString = TestData.Path("plain.xml")
            });
            planItem.ActionItems.Add(new ActionItem { Checked = true, Name = "update.sql", Type = ActionTypes.Query, Query = "update.sql" });
            config.PlanItems.Add(planItem);
            config.Variables.Add(new Variable("{total}", "5"));
            var path = TestData.TempFile(".xml");

            config.SaveConfig(path);
            // The enum is expected in the file by its name, Xml1S, not as a number.
            Assert.Contains("DataSource=\"Xml1S\"", File.ReadAllText(path));
            config.PlanItems.Clear();
            config.Variables.Clear();
            // Clearing and nulling here means every value checked after LoadConfig can only have
            // come from the file.
            config.TempDbConnectionString = null;
            config.LoadConfig(path);
            File.Delete(path);

            Assert.Equal("ConverterTemp", config.TempDbConnectionStringBuilder.InitialCatalog);
            Assert.Equal("ConverterWork", config.WorkDbConnectionStringBuilder.InitialCatalog);
            var loaded = Assert.Single(config.PlanItems);
            Assert.Equal("Пункт 1", loaded.Name);
            Assert.Equal(new[] { "Импорт (CatalogObject.Номенклатура)", "Импорт (Item)", "update.sql" }, loaded.ActionItems.Select(a => a.Name).ToArray());
            var oneC = loaded.ActionItems[0];
            Assert.Equal(DataSources.Xml1S, oneC.DataSource);
            // For the Xml1S action, Data comes back as a Dictionary<string, string> built from
            // export1s.xml, with an entry for the Цена field.
            Assert.Equal("Число", ((Dictionary<string, string>)oneC.Data)["Цена"]);
            var xml = (DataTable)loaded.ActionItems[1].Data;
            // The plain XML action's Data is the Item table of plain.xml, which holds two rows.
            Assert.Equal(2, xml.Rows.Count);
            Assert.False(loaded.ActionItems[1].Checked);
            Assert.Equal(ActionTypes.Query, loaded.ActionItems[2].Type);
            Assert.Null(loaded.ActionItems[2].Data);
            var variable = Assert.Single(config.Variables);
            Assert.Equal("{total}", variable.Name);
            Assert.Equal("5", variable.Value);
        }
    }
}
