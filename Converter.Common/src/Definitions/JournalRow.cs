/*
 * Five string properties that match, one for one, the columns of the __Journal table built by
 * Utils.CreateJournalTable.
 */
using System;

namespace Converter.Common.Definitions
{
    public class JournalRow
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
        public string TableName { get; set; }

        public string RowsNotCopied { get; set; }
    }
}
