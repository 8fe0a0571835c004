using System.Windows;
using Converter.Common;

namespace Converter
{
    /// <summary>
    /// Программа конвертации: открывает главное окно
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // The log is archived once it reaches 5 MB, before the first record of this run.
            LogWriter.CleanupLog();
            LogWriter.AddRecordToLog("Запуск программы");
            base.OnStartup(e);
        }
    }
}
