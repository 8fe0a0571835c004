/*
 * Static helpers with no shared state; each method works only on its arguments, the log and
 * ErrorHandler. Script text is split into GO batches and variables are substituted by regular
 * expression, while the database helpers build T-SQL and run it directly over SqlClient. Failures
 * in IsNameOk, CreateJournalTable and CreateDb go to ErrorHandler.Handle instead of escaping as
 * exceptions, so callers carry on after them.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;
using Converter.Common.Definitions;

namespace Converter.Common
{
    /// <summary>
    /// Утилиты
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Reads the script in the system ANSI code page and splits it on every case-insensitive
        /// "GO" that starts a line and is followed by CRLF. A final GO with no line break stays
        /// inside the last block, and a file ending in "GO\r\n" yields an empty last element.
        /// </summary>
        public static List<string> SeparateScriptToBlocks(string queryPath)
        {
            string queryText;
            using (var streamReader = new StreamReader(queryPath, Encoding.Default))
            {
                queryText = streamReader.ReadToEnd();
            }

            // The GO lines themselves are dropped; e.g. "select 1\r\nGO\r\ngo\r\nselect 2" gives
            // "select 1\r\n", "" and "select 2", and a file with LF-only line ends is never split.
            return new List<string>(Regex.Split(queryText, "^GO\r\n", RegexOptions.IgnoreCase | RegexOptions.Multiline));
        }

        /// <summary>
        /// Взять первые 10 строк текста
        /// </summary>
        public static string GetTopTenRows(string text)
        {
            using (var reader = new StringReader(text))
            {
                string line;
                var builder = new StringBuilder();
                builder.AppendLine("-----------------------");
                int i = 1;
                // ReadLine runs before the i <= 10 test, so an eleventh line is read and
                // discarded; shorter text is copied whole, and empty text yields only the two
                // dashed lines, each ending in Environment.NewLine.
                while ((line = reader.ReadLine()) != null && i <= 10)
                {
                    builder.AppendLine(line);
                    ++i;
                }
                builder.AppendLine("-----------------------");
                return builder.ToString();
            }
        }

        /// <summary>
        /// Заменить переменные в SP
        /// </summary>
        public static string ReplaceVariables(string statement, ObservableCollection<Variable> variables)
        {
            // Variables apply in collection order, each to the previous result; Name is a
            // case-insensitive regex pattern and Value a replacement pattern, so Name "@db" with
            // Value "Base1" turns "USE @DB" into "USE Base1", while '.' or '$' keep their regex
            // meaning.
            foreach (var variable in variables)
            {
                if (variable.Value != null)
                {
                    var re = new Regex(variable.Name, RegexOptions.IgnoreCase);
                    statement = re.Replace(statement, variable.Value);
                }
            }
            return statement;
        }

        /// <summary>
        /// Взять изображение для кнопки по имени файла
        /// </summary>
        /// <param name="fileName">Имя файла без расширения</param>
        /// <returns>Объект BitmapImage</returns>
        public static BitmapImage GetImage(string fileName)
        {
            // Nothing is added to fileName, so it must match the resource's path under images/ in
            // the Converter.Resources assembly exactly.
            return new BitmapImage(new System.Uri(@"pack://application:,,,/Converter.Resources;component/images/" + fileName,
                        System.UriKind.RelativeOrAbsolute));
        }

        public static bool IsNameOk(string name)
        {
            // [\D] matches any non-digit, so this fails both for names made only of digits such as
            // "123" and for the empty string.
            var re = new Regex(@"[\D]"); //Не только цифры
            if (!re.IsMatch(name))
            {
                ErrorHandler.Handle("Имя таблицы не может состоять только из цифр"
                                    + System.Environment.NewLine + "Таблица \"" + name + "\"");
                return false;
            }
            // Besides word characters (letters of any script, digits, underscore), this class also
            // admits dot (1C names such as CatalogObject.Номенклатура), '#' and '$'.
            re = new Regex(@"^[\w_.#$]*$"); //Только буквы, цифры, '_', '#', '$'
            // The pattern must cover the whole name, so "Catalog.Items" passes while "My Table"
            // fails on its space.
            if (!re.IsMatch(name))
            {
                ErrorHandler.Handle("Имя таблицы содержит недопустимые символы (разрешены только буквы, цифры, символы '_', '#' и '$' )"
                                    + System.Environment.NewLine + "Таблица \"" + name + "\"");
                return false;
            }
            return true;
        }

        public static void CreateJournalTable(string connectionString)
        {
            try
            {
                LogWriter.AddRecordToLog("Создание/очистка журнала конвертации");
                using (SqlConnection sqlConnection = new SqlConnection(connectionString))
                {
                    sqlConnection.Open();
                    using (var sqlCommand = new SqlCommand())
                    {
                        // Any existing dbo.__Journal is dropped and created again, so each call
                        // starts an empty journal whose ID values count from 1.
                        sqlCommand.CommandText =
                            "IF exists(select * from sysobjects where id = object_id('[dbo].[__Journal]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)" +
                            "DROP TABLE dbo.[__Journal]" +
                            "CREATE TABLE dbo.[__Journal] (" +
                            "ID INT IDENTITY(1,1), " +
                            "TITLE nvarchar(254), " +
                            "TEXT nvarchar(max), " +
                            "TABLE_NAME varchar(100), " +
                            "ROWS_NOT_COPIED bigint" +
                            ")";
                        sqlCommand.Connection = sqlConnection;
                        sqlCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (System.Exception ex)
            {
                // The error is reported and not rethrown, so the caller continues without a
                // journal table.
                ErrorHandler.Handle("Не удалось создать журнал событий: " + ex.Message);
            }
        }

        public static void CreateDb(SqlConnectionStringBuilder sqlConnectionStringBuilder)
        {

             try
             {
                 // A copy is edited so the caller's builder keeps its InitialCatalog; the catalog
                 // is cleared because the database does not exist yet, so the connection opens on
                 // the login's default database.
                 SqlConnectionStringBuilder connectionStringBuilder =
                  new SqlConnectionStringBuilder(sqlConnectionStringBuilder.ConnectionString);
                string pureDbName = connectionStringBuilder.InitialCatalog;
                connectionStringBuilder.InitialCatalog = string.Empty;
                using (SqlConnection sqlConnection = new SqlConnection(connectionStringBuilder.ConnectionString))
                {
                    sqlConnection.Open();
                    // Closing brackets are doubled, e.g. a]b becomes [a]]b], so the name cannot
                    // end the identifier early.
                    string quotedDbName = "[" + pureDbName.Replace("]", "]]") + "]";
                    // BULK_LOGGED recovery lets qualifying bulk loads be minimally logged.
                    string sqlQuery = "CREATE DATABASE " + quotedDbName + " " +
                                      "\r\n ALTER DATABASE " + quotedDbName + " SET RECOVERY BULK_LOGGED ";
                    var sqlCommand = new SqlCommand(sqlQuery, sqlConnection);
                    sqlCommand.ExecuteNonQuery();
                    LogWriter.AddRecordToLog(pureDbName + " успешно создана");
                }
             }catch(System.Exception ex)
             {
               ErrorHandler.Handle("Невозможно создать базу данных: " + ex.Message + System.Environment.NewLine +  "Внутреннее исключение: " + (ex.InnerException != null ? ex.InnerException.Message : string.Empty));
             }
        }
    }
}
