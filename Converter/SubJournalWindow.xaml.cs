using System.Windows;
using Converter.ViewModels;

namespace Converter
{
    /// <summary>
    /// Строки одной таблицы журнала над SubJournalViewModel
    /// </summary>
    public partial class SubJournalWindow : Window
    {
        public SubJournalWindow(SubJournalViewModel viewModel)
        {
            InitializeComponent();
            this.DataContext = viewModel;
        }
    }
}
