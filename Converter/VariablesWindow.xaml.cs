using System.Windows;
using Converter.ViewModels;

namespace Converter
{
    /// <summary>
    /// Переменные конфигурации над VariablesViewModel
    /// </summary>
    public partial class VariablesWindow : Window
    {
        /// <summary>
        /// Modal window whose bindings go to a VariablesViewModel created anew each time the window
        /// is built.
        /// </summary>
        public VariablesWindow()
        {
            InitializeComponent();
            this.DataContext = new VariablesViewModel();
        }
    }
}
