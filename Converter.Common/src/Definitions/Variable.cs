/*
 * Holds a name and a value, both written as XML attributes, and raises PropertyChanged on every
 * set of either property, even when the new value equals the old one.
 */
using System.ComponentModel;
using System;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace Converter.Common.Definitions
{
    /// <summary>
    /// Переменная
    /// </summary>
    public class Variable : INotifyPropertyChanged
    {
        private PropertyChangedEventHandler _propertyChanged;

        public event PropertyChangedEventHandler PropertyChanged
        {
            // Synchronized locks the instance around add and remove, so two threads subscribing at
            // once do not lose a handler when the delegate is recombined.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _propertyChanged += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _propertyChanged -= value;
            }
        }

        /// <summary>
        /// An InvalidOperationException thrown by a handler is swallowed, so the setter still
        /// finishes, but handlers after the throwing one are not called.
        /// </summary>
        private void NotifyPropertyChanged(string propName)
        {
            try
            {
                if (_propertyChanged != null)
                {
                    _propertyChanged(this, new PropertyChangedEventArgs(propName));
                }
            }
            catch (InvalidOperationException)
            {
            }
        }

        private string name;
        /// <summary>
        /// Имя переменной
        /// </summary>
        [XmlAttribute]
        public string Name
        {
            get { return name; }
            set { name = value; NotifyPropertyChanged("Name"); }
        }

        private string varValue;
        /// <summary>
        /// Значение переменной
        /// </summary>
        [XmlAttribute]
        public string Value
        {
            get { return varValue; }
            set { varValue = value; NotifyPropertyChanged("Value"); }
        }

        /// <summary>
        /// Конструктор
        /// </summary>
        public Variable(string name, string varValue)
        {
            // The setters run here, yet no handler can be attached during construction, so no
            // event is delivered.
            Name = name;
            Value = varValue;
        }

        public Variable()
        {

        }
    }
}
