/*
 * Empty MVVM Light view model that holds no state or commands.
 */
using GalaSoft.MvvmLight;

namespace Converter.ViewModels
{
    public class ErrorMessageViewModel : ViewModelBase
    {
        public ErrorMessageViewModel()
        {
        }
    }
}
