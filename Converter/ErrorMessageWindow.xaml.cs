/*
 * Modal window that shows an action's error text in its errorText field, with a new
 * ErrorMessageViewModel as its DataContext.
 */
using System.Windows;
using Converter.ViewModels;

namespace Converter
{
    /// <summary>
    /// Текст ошибки действия
    /// </summary>
    public partial class ErrorMessageWindow : Window
    {
        public ErrorMessageWindow(string text)
        {
            InitializeComponent();
            this.DataContext = new ErrorMessageViewModel();
            this.errorText.Text = text;
        }
    }
}
