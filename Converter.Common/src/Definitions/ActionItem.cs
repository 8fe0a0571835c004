/*
 * A bindable action entry. Each property setter stores its value and raises PropertyChanged with
 * the property name, even when the value has not changed. XmlSerializer writes the XmlAttribute
 * properties as attributes and skips the XmlIgnore ones, so State, QueryBlocks, Data and ErrorText
 * exist only at run time. New items start in the Awaiting state.
 */
using System.Xml.Serialization;
using System.ComponentModel;
using System.Collections.Generic;

namespace Converter.Common.Definitions
{
    public class ActionItem : INotifyPropertyChanged
    {
        private bool isChecked;
        private ItemStates state;
        private string name;
        private ActionTypes type;
        private string query;
        private List<string> queryBlocks;
        private string tableName;
        private DataSources dataSource;
        private string connectionString;
        private object data;
        private string errorText;

        [XmlAttribute]
        public bool Checked
        {
            get
            {
                return this.isChecked;
            }
            set
            {
                this.isChecked = value;
                this.NotifyPropertyChanged("Checked");
            }
        }
        /// <summary>
        /// Not serialized, so a deserialized item gets its state from the constructor and not from
        /// the file.
        /// </summary>
        [XmlIgnore]
        public ItemStates State
        {
            get
            {
                return this.state;
            }
            set
            {
                this.state = value;
                this.NotifyPropertyChanged("State");
            }
        }
        [XmlAttribute]
        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
                this.NotifyPropertyChanged("Name");
            }
        }
        [XmlAttribute]
        public ActionTypes Type
        {
            get
            {
                return this.type;
            }
            set
            {
                this.type = value;
                this.NotifyPropertyChanged("Type");
            }
        }
        [XmlAttribute]
        public string Query
        {
            get
            {
                return this.query;
            }
            set
            {
                this.query = value;
                this.NotifyPropertyChanged("Query");
            }
        }
        [XmlIgnore]
        public List<string> QueryBlocks
        {
            get
            {
                return this.queryBlocks;
            }
            set
            {
                this.queryBlocks = value;
                this.NotifyPropertyChanged("QueryBlocks");
            }
        }
        [XmlAttribute]
        public string TableName
        {
            get
            {
                return this.tableName;
            }
            set
            {
                this.tableName = value;
                this.NotifyPropertyChanged("TableName");
            }
        }

        [XmlAttribute]
        public DataSources DataSource
        {
            get
            {
                return this.dataSource;
            }
            set
            {
                this.dataSource = value;
                this.NotifyPropertyChanged("DataSource");
            }
        }

        [XmlAttribute]
        public string ConnectionString
        {
            get
            {
                return this.connectionString;
            }
            set
            {
                this.connectionString = value;
                this.NotifyPropertyChanged("ConnectionString");
            }
        }

        /// <summary>
        /// Typed as object and excluded from serialization, so it can hold whatever payload a
        /// caller attaches at run time.
        /// </summary>
        [XmlIgnore]
        public object Data
        {
            get
            {
                return this.data;
            }
            set
            {
                this.data = value;
                this.NotifyPropertyChanged("Data");
            }
        }

        [XmlIgnore]
        public string ErrorText
        {
            get
            {
                return this.errorText;
            }
            set
            {
                this.errorText = value;
                this.NotifyPropertyChanged("ErrorText");
            }
        }

        /// <summary>
        /// Always returns 10, whatever the item's properties hold.
        /// </summary>
        public int GetLength()
        {
            return 10;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copying the delegate to a local means a handler removed on another thread between the
        /// null check and the call cannot make the field null. An InvalidOperationException thrown
        /// by a handler is swallowed, so the setter completes. However, any handlers after the
        /// throwing one in the invocation list are not called.
        /// </summary>
        private void NotifyPropertyChanged(string propName)
        {
            try
            {
                PropertyChangedEventHandler handler = this.PropertyChanged;
                if (handler != null) 
                    handler(this, new PropertyChangedEventArgs(propName));
            }
            catch (System.InvalidOperationException)
            {
                
            }
        }

        /// <summary>
        /// XmlSerializer needs this public parameterless constructor. Setting State through the
        /// property raises a notification, but no handler can be attached yet. Awaiting is also the
        /// enum's default value.
        /// </summary>
        public ActionItem()
        {
            this.State = ItemStates.Awaiting;
        }

    }
}
