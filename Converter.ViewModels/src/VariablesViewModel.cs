/*
 * Exposes the shared configuration's Variables collection. The property holds that same collection
 * object, so changes made through this view model show in Config.Instance.Variables until
 * Variables is replaced.
 */
using System.Collections.ObjectModel;

using Converter.Common.Definitions;
using Converter.Configuration;

using GalaSoft.MvvmLight;

namespace Converter.ViewModels {
    public class VariablesViewModel : ViewModelBase {
        private ObservableCollection<Variable> variables;
        private readonly Config config;

        public ObservableCollection<Variable> Variables {
            get { return variables; }
            set {
                variables = value;
                RaisePropertyChanged("Variables");
            }
        }

        public VariablesViewModel() {
            config = Config.Instance;
            Variables = config.Variables;
        }
    }
}
