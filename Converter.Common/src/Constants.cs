/*
 * Shared string names for XML elements, attributes and row keys. XmlDataReader compares element
 * names against several of them.
 */
namespace Converter.Common
{
    public static class Constants
    {
        public const string Ref = "Ref";
        public const string DocumentObjectOs = "DocumentObject.ОС_ВводОстатков";
        public const string Os = "ОсновныеСредства";

        public const string Row = "Row";
        /// <summary>
        /// Matched by substring, so any element whose name contains this text is read as a record
        /// set.
        /// </summary>
        public const string RegisterRecordSet = "RegisterRecordSet";
        public const string ExtDimensionsDr = "ExtDimensionsDr";
        public const string ExtDimensionsCr= "ExtDimensionsCr";

        public const string Record = "Record";
        public const string Records = "Records";
        public const string Recorder = "Recorder";
        public const string RecordRef = "RecordRef";
        /// <summary>
        /// Matched as a prefix of a record child's name, so ExtDimensionsDr, ExtDimensionsCr and
        /// any other name starting with this text qualify.
        /// </summary>
        public const string ExtDimensions = "ExtDimensions";
        public const string ExtDimensionTypeDr = "ExtDimensionTypeDr";
        public const string ExtDimensionTypeCr = "ExtDimensionTypeCr";
        public const string ХарактеристикаДвиженияКт = "ХарактеристикаДвиженияКт";
        public const string ХарактеристикаДвиженияДт = "ХарактеристикаДвиженияДт";

        /// <summary>
        /// Local name of the type attribute that the reader looks up in the XML Schema instance
        /// namespace.
        /// </summary>
        public const string Type = "type";
    }
}
