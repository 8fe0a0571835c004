/*
 * Loads, saves and holds one shared set of conversion settings: plan items, variables, two
 * database connection strings and a continue-on-error flag. LoadConfig clears the collections and
 * deserializes through ConfigSerialization, whose setters write straight into the singleton. It
 * then attaches the table data each XML import action needs. SaveConfig serializes the same proxy,
 * which reads the current singleton values. CreateNewVariable runs a scalar query and stores or
 * updates the result as a braced variable name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Converter.Common;
using Converter.Common.Definitions;

namespace Converter.Configuration
{
    [Serializable]
    public sealed class Config
    {
        #region Singleton

        /// <summary>
        /// Backed by the nested class so the instance is built lazily, on first access, and only
        /// once per application domain.
        /// </summary>
        public static Config Instance
        {
            get { return Nested.instance; }
        }

        private Config()
        {
            PlanItems = new ObservableCollection<PlanItem>();
            Variables = new ObservableCollection<Variable>();
            TempDbConnectionStringBuilder = new SqlConnectionStringBuilder(TempDbConnectionString);
            WorkDbConnectionStringBuilder = new SqlConnectionStringBuilder(WorkDbConnectionString);
            IsSuccessful = false;
        }

        private class Nested
        {
            /// <summary>
            /// An explicit static constructor stops the type being marked beforefieldinit, so the
            /// instance is not created before the first Instance call.
            /// </summary>
            static Nested()
            {
            }

            internal static readonly Config instance = new Config();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Each get builds a fresh builder from the current string, so edits to the returned
        /// builder never change TempDbConnectionString.
        /// </summary>
        public SqlConnectionStringBuilder TempDbConnectionStringBuilder
        {
            get { return new SqlConnectionStringBuilder(TempDbConnectionString); }
            private set { }
        }

        public SqlConnectionStringBuilder WorkDbConnectionStringBuilder
        {
            get { return new SqlConnectionStringBuilder(WorkDbConnectionString); }
            private set { }
        }

        public ObservableCollection<PlanItem> PlanItems { get; set; }

        public ObservableCollection<Variable> Variables { get; set; }

        public string TempDbConnectionString { get; set; }

        public string WorkDbConnectionString { get; set; }

        [XmlIgnore]
        public bool IsSuccessful { get; set; }

        public bool ContinueWithErrors { get; set; }

        [XmlIgnore]
        public PlanItem SelectedPlanItem { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// A null path returns without changing anything; any failure is reported through
        /// ErrorHandler and then rethrown.
        /// </summary>
        public void LoadConfig(string configPath)
        {
            try
            {
                if (configPath == null)
                {
                    return;
                }

                using (
                    var reader = new StreamReader(configPath))
                {
                    // Cleared first so loaded items replace, rather than join, whatever the
                    // singleton already holds.
                    PlanItems.Clear();
                    Variables.Clear();

                    var serializer = new XmlSerializer(typeof (ConfigSerialization));
                    // The returned object is discarded because ConfigSerialization's setters have
                    // already written every value into this instance.
                    serializer.Deserialize(reader);

                    FillXmlTableColumns();
                }
            }
            catch (Exception ex)
            {
                ErrorHandler.Handle(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Xml1S files are parsed once per distinct connection string. For example, three actions
        /// sharing one path cause a single XmlProceed call, and each action then picks its own
        /// table by TableName. Plain Xml sources are re-read with a DataSet for every action.
        /// </summary>
        private void FillXmlTableColumns()
        {
            var xmlDictionary = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();

            foreach (var planItem in PlanItems)
            {
                foreach (var actionItem in planItem.ActionItems)
                {
                    if (actionItem.Type == ActionTypes.Import && actionItem.DataSource == DataSources.Xml1S && actionItem.Data == null &&
                        !xmlDictionary.ContainsKey(actionItem.ConnectionString))
                    {
                        xmlDictionary.Add(actionItem.ConnectionString, null);
                    }
                }
            }

            // An index loop is used because assigning a value while enumerating Keys with foreach
            // would invalidate the enumerator.
            for (var i = 0; i < xmlDictionary.Count; i++)
            {
                var xmlProceed = new XmlProceed(xmlDictionary.Keys.ElementAt(i));
                xmlDictionary[xmlDictionary.Keys.ElementAt(i)] = xmlProceed.TablesInXml;
            }

            foreach (var planItem in PlanItems)
            {
                foreach (var actionItem in planItem.ActionItems)
                {
                    if (actionItem.Type == ActionTypes.Import)
                    {
                        if (actionItem.DataSource == DataSources.Xml1S)
                        {
                            if (actionItem.Data == null)
                            {
                                // A connection string or table name missing from the parsed file
                                // throws KeyNotFoundException, which LoadConfig reports and
                                // rethrows.
                                actionItem.Data = xmlDictionary[actionItem.ConnectionString][actionItem.TableName];
                            }
                        }
                        else if (actionItem.DataSource == DataSources.Xml)
                        {
                            using (var dataSet = new DataSet())
                            {
                                dataSet.ReadXml(actionItem.ConnectionString);
                                // The table stays referenced by the action after the DataSet is
                                // disposed.
                                actionItem.Data = dataSet.Tables[actionItem.TableName];
                            }
                        }
                    }
                }
            }
        }

        public void SaveConfig(string configPath)
        {
            try
            {
                if (configPath == null)
                {
                    return;
                }

                // IsSuccessful, SelectedPlanItem and the builder properties are not written,
                // because the proxy exposes only the persisted members.
                var serializer = new XmlSerializer(typeof (ConfigSerialization));
                using (
                    var writer = new StreamWriter(configPath))
                {
                    serializer.Serialize(writer, new ConfigSerialization());
                }
            }
            catch (Exception ex)
            {
                ErrorHandler.Handle(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// The first line of the statement names the variable, and everything after the first CRLF
        /// is executed. For "SET total\r\nSELECT 42", the variable "{total}" receives "42". A
        /// statement with no CRLF returns without doing anything.
        /// </summary>
        public void CreateNewVariable(SqlConnection connection, string statement)
        {
            if (statement == null)
            {
                return;
            }

            var index = statement.IndexOf("\r\n", StringComparison.Ordinal);
            if (index < 0)
            {
                return;
            }

            var variableName = "{" + statement.Remove(index).Split(' ')[1] + "}";
            // An empty second token returns early; for example, "SET  x" split on single spaces
            // yields "" and therefore "{}".
            if (variableName == "{}")
            {
                return;
            }

            // The connection is opened only when closed and is left open afterwards, so the caller
            // keeps ownership of it.
            if (connection.State == ConnectionState.Closed)
            {
                connection.Open();
            }
            
            using (var getDataCommand = new SqlCommand
            {
                Connection = connection,
                CommandText = statement.Remove(0, statement.IndexOf("\r\n", StringComparison.Ordinal) + 2)
            })
            {
                var value = getDataCommand.ExecuteScalar();
                // ExecuteScalar returns null when there are no rows, so nothing is stored; a
                // database NULL arrives as DBNull, whose ToString stores an empty string.
                if (value != null)
                {
                    foreach (var variable in Variables)
                    {
                        // Names are compared case-sensitively; the first match is updated and the
                        // method returns without adding a duplicate.
                        if (variable.Name == variableName)
                        {
                            variable.Value = value.ToString();
                            return;
                        }
                    }

                    Variables.Add(new Variable(variableName, value.ToString()));
                }
            }
        }

        #endregion
    }
}
