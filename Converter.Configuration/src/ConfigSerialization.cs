/*
 * Acts as an XML facade over the Config singleton, with each property forwarding its get and set
 * to Config.Instance, so serializing a new instance captures the current settings and
 * deserializing writes them back. The root element is named "Config". The connection strings and
 * flag are stored as attributes, and the two collections are stored as child elements.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Converter.Common.Definitions;

namespace Converter.Configuration
{
    [Serializable]
    [XmlRoot("Config")]
    public class ConfigSerialization
    {
        public ObservableCollection<PlanItem> PlanItems
        {
            get { return Config.Instance.PlanItems; }
            set { Config.Instance.PlanItems = value; }
        }

        public ObservableCollection<Variable> Variables
        {
            get { return Config.Instance.Variables; }
            set { Config.Instance.Variables = value; }
        }

        [XmlAttribute]
        public string TempDbConnectionString
        {
            get { return Config.Instance.TempDbConnectionString; }
            set { Config.Instance.TempDbConnectionString = value; }
        }

        [XmlAttribute]
        public string WorkDbConnectionString
        {
            get { return Config.Instance.WorkDbConnectionString; }
            set { Config.Instance.WorkDbConnectionString = value; }
        }

        [XmlAttribute]
        public bool ContinueWithErrors
        {
            get { return Config.Instance.ContinueWithErrors; }
            set { Config.Instance.ContinueWithErrors = value; }
        }
    }
}
