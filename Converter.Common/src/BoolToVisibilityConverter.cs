/*
 * WPF binding converters. Two of them map a bool to a Visibility value or to its negation, and
 * back again. The multi-value one combines a bool and an object into a single enabled flag.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace Converter.Common
{
    public class BoolToVisibilityConverter : IValueConverter
    {
        #region IValueConverter Members

        /// <summary>
        /// Any value that is not a boxed bool makes the cast throw. False maps to Collapsed and
        /// never to Hidden.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (bool)value ? Visibility.Visible : Visibility.Collapsed;            
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Hidden and Collapsed both convert back to false, so a Hidden value that goes back
            // and forth comes out as Collapsed.
            return (Visibility)value == Visibility.Visible;            
        }

        #endregion        
    }

    public class InvertBoolConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;
        }

        #endregion
    }

    public class ActionItemsMenuIsEnabledConverter : IMultiValueConverter
    {
        #region IMultiValueConverter Members

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Needs at least two values, and the first must be a bool. Example: {false, item}
            // gives true, while {true, item} or {false, null} gives false.
            return !(bool)values[0] && values[1] != null;
        }

        public object[] ConvertBack(object values, Type[] targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }

    
}
