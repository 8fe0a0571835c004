using System.Windows;
using Converter.Common.Definitions;

namespace Converter.Common
{
    /// <summary>
    /// Обработка ошибок
    /// </summary>
    public static class ErrorHandler
    {
        /// <summary>
        /// Записать ошибку в лог и показать пользователю
        /// </summary>
        public static void Handle(string message)
        {
            LogWriter.AddRecordToLog(message);
            MessageBox.Show(message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Записать ошибку в лог и сохранить её текст в действии. Nothing is shown, so a running plan
        /// is not interrupted; the text is shown on request.
        /// </summary>
        public static void Handle(string message, ActionItem actionItem)
        {
            LogWriter.AddRecordToLog(message);
            actionItem.ErrorText = message;
        }
    }
}
