/*
 * A bindable plan that holds a named, checkable list of ActionItem entries, and its setters raise
 * PropertyChanged with the property name. XmlSerializer writes Checked and Name as attributes and
 * ActionItems as a child element containing its items. State is kept only at run time.
 */
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace Converter.Common.Definitions
{
    public class PlanItem:INotifyPropertyChanged
    {
        private bool isChecked;
        private ItemStates state;
        private string name;
        private ObservableCollection<ActionItem> actions;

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

        /// <summary>
        /// The constructor initializes this collection, so it is non-null unless a caller assigns
        /// null. Replacing the collection raises a notification, while adding or removing items
        /// raises only the collection's own events.
        /// </summary>
        public ObservableCollection<ActionItem> ActionItems
        {
            get
            {
                return this.actions;
            }
            set
            {
                this.actions = value;
                this.NotifyPropertyChanged("ActionItems");
            }
        }

        /// <summary>
        /// Always returns 3.
        /// </summary>
        public int GetLength()
        {
            return 3;
        }
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Unlike ActionItem, this method catches nothing, so any exception a handler throws
        /// propagates out of the setter that raised it.
        /// </summary>
        private void NotifyPropertyChanged(string propName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        public PlanItem()
        {
            this.ActionItems = new ObservableCollection<ActionItem>();
            this.Checked = false;
        }

    }
}
