/*
 * Unit tests for the shared Utils helpers and for LogWriter. They cover splitting a SQL script
 * file into blocks at GO lines, framing the first ten rows of a text between rules,
 * case-insensitive variable substitution, name checks, and appending and archiving the log. The
 * log tests share fixed file paths next to the test assembly, so each one deletes or overwrites
 * those files before it runs rather than relying on state left by another test.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using Converter.Common;
using Converter.Common.Definitions;
using Xunit;

namespace Converter.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void SeparateScriptToBlocksSplitsOnGoLinesInAnyCase()
        {
            // SeparateScriptToBlocks takes a path, so the script goes into a temporary file, which
            // is deleted before the assertion.
            var path = TestData.TempFile(".sql");
            // "cargo" ends in "go" inside a line; the final GO has no line break after it and is
            // expected to stay in the last block.
            File.WriteAllText(path, "SELECT 1\r\nGO\r\nUPDATE cargo\r\nSELECT 2\r\ngo\r\nSELECT 3\r\nGO");

            var blocks = Utils.SeparateScriptToBlocks(path);
            File.Delete(path);

            // Only a GO that starts its line ends a block.
            Assert.Equal(new[] { "SELECT 1\r\n", "UPDATE cargo\r\nSELECT 2\r\n", "SELECT 3\r\nGO" }, blocks);
        }

        [Fact]
        public void GetTopTenRowsKeepsTenLinesBetweenRules()
        {
            // Twelve rows, so two must be dropped.
            var text = string.Join("\r\n", new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "10", "11", "12" });

            var lines = Utils.GetTopTenRows(text).Split(new[] { Environment.NewLine }, StringSplitOptions.None);

            // 13 pieces are the opening rule, rows 1 to 10, the closing rule and one more piece
            // after the closing rule.
            Assert.Equal(13, lines.Length);
            Assert.Equal("-----------------------", lines[0]);
            Assert.Equal("10", lines[10]);
            Assert.Equal("-----------------------", lines[11]);
        }

        [Fact]
        public void ReplaceVariablesIgnoresCaseAndSkipsNullValues()
        {
            // The lowercase {total} must match {TOTAL} in the query, while {empty} has a null
            // value and its placeholder is expected to stay.
            var variables = new ObservableCollection<Variable> { new Variable("{total}", "42"), new Variable("{empty}", null) };

            Assert.Equal("SELECT 42, {empty}", Utils.ReplaceVariables("SELECT {TOTAL}, {empty}", variables));
        }

        [Fact]
        public void IsNameOkAcceptsLettersDigitsAndAllowedSigns()
        {
            // The cases include a dot, Cyrillic letters, a dollar sign, a hash, and a leading
            // digit with an underscore.
            Assert.True(Utils.IsNameOk("CatalogObject.Номенклатура"));
            Assert.True(Utils.IsNameOk("Лист1$"));
            Assert.True(Utils.IsNameOk("data#csv"));
            Assert.True(Utils.IsNameOk("2019_Остатки"));
        }
    }

    public class LogWriterTests
    {
        /// <summary>
        /// Both paths sit in the base directory, where the assertions read the log and the archive.
        /// </summary>
        private static readonly string LogPath = AppDomain.CurrentDomain.BaseDirectory + "log.txt";
        private static readonly string ArchPath = AppDomain.CurrentDomain.BaseDirectory + "log_arch.txt";

        [Fact]
        public void AddRecordToLogAppendsTimestampedLines()
        {
            // Deleting first makes the two new records the whole file.
            File.Delete(LogPath);

            LogWriter.AddRecordToLog("первая запись");
            LogWriter.AddRecordToLog("вторая запись");

            var lines = File.ReadAllLines(LogPath);
            Assert.Equal(2, lines.Length);
            // Only the ending is compared because each line starts with a timestamp.
            Assert.EndsWith(" - первая запись", lines[0]);
            Assert.EndsWith(" - вторая запись", lines[1]);
        }

        [Fact]
        public void CleanupLogArchivesTheLogFromFiveMegabytes()
        {
            File.WriteAllText(ArchPath, "old archive");
            // One byte under 5 MB, so the first CleanupLog must leave both the log and the archive
            // as they are.
            File.WriteAllBytes(LogPath, new byte[5 * 1024 * 1024 - 1]);

            LogWriter.CleanupLog();
            Assert.True(File.Exists(LogPath));
            Assert.Equal("old archive", File.ReadAllText(ArchPath));

            // One more record brings the log to at least 5 MB, so the next CleanupLog moves it out
            // and the archive reaches that size.
            LogWriter.AddRecordToLog("x");
            LogWriter.CleanupLog();
            Assert.False(File.Exists(LogPath));
            Assert.True(new FileInfo(ArchPath).Length >= 5 * 1024 * 1024);
        }
    }
}
