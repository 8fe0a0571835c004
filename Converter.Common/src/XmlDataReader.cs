/*
 * Streams rows out of an XML document through the IDataReader interface. The constructor wraps a
 * lazy iterator: GetXmlStream walks the XmlReader and takes each element whose name equals the
 * table name. GetProceededRows then turns that element into one or more dictionaries that map a
 * column name to its XElement. Read advances the iterator, and GetValue finds column i by its
 * position in TableColumns and converts the element's text according to the type label stored
 * there. The XmlReader belongs to the iterator, which disposes it once the stream ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlTypes;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using Converter.Common.Definitions;

namespace Converter.Common
{
    public class XmlDataReader : IDataReader
    {
        /// <summary>
        /// Holds the position in the row stream. Its Current value is the row that GetValue reads,
        /// so GetValue always sees whatever row Read last moved to.
        /// </summary>
        private readonly IEnumerator<Dictionary<string, XElement>> enumerator;

        private readonly string tableName;

        private readonly int fieldCount = -1;

        /// <summary>
        /// Disposed by the using block in GetXmlStream, either when the stream ends or when the
        /// enumerator is disposed after the first Read. If Read is never called, the block is never
        /// entered and the reader is left open.
        /// </summary>
        private readonly XmlReader xmlReader;

        private bool disposed = false;

        /// <summary>
        /// No XML is read here. GetXmlStream is an iterator, so parsing starts on the first Read.
        /// The order of tableColumns sets the column ordinals that GetName, GetCurrentFieldType and
        /// GetValue use.
        /// </summary>
        public XmlDataReader(XmlReader xmlReader, int fieldCount, string tableName, Dictionary<string, string> tableColumns)
        {
            this.tableName = tableName;
            this.fieldCount = fieldCount;
            this.xmlReader = xmlReader;
            this.TableColumns = tableColumns;
            this.enumerator = this.GetXmlStream().GetEnumerator();
        }

        public virtual int Depth
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Returns the constructor argument as given. GetValue checks its bounds against
        /// TableColumns.Count instead, so the two counts can differ.
        /// </summary>
        public int FieldCount
        {
            get
            {
                return fieldCount;
            }
        }

        public virtual bool IsClosed
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public virtual int RecordsAffected
        {
            get 
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Maps each column name to its type label. A column's position in this dictionary is its
        /// ordinal.
        /// </summary>
        public Dictionary<string, string> TableColumns { get; private set; }

        public virtual object this[int i]
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public virtual object this[string name]
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public virtual void Close()
        {
        }

        /// <summary>
        /// The flag makes a second call return at once. Disposing the enumerator runs the using
        /// block's cleanup in GetXmlStream, which closes the XmlReader if iteration has begun.
        /// </summary>
        public virtual void Dispose()
        {
            if (this.disposed)
            {
                return;
            }

            this.enumerator.Dispose();
            this.disposed = true;
        }

        public virtual bool GetBoolean(int i)
        {
            throw new NotImplementedException();
        }

        public virtual byte GetByte(int i)
        {
            throw new NotImplementedException();
        }

        public virtual long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
        {
            throw new NotImplementedException();
        }

        public virtual char GetChar(int i)
        {
            throw new NotImplementedException();
        }

        public virtual long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Takes the i-th value. Dictionary Keys and Values enumerate in matching order, so this
        /// label belongs to the column GetName(i) returns. An i out of range makes ElementAt throw.
        /// </summary>
        public string GetCurrentFieldType(int i)
        {
            return this.TableColumns.Values.ElementAt(i);
        }

        public virtual IDataReader GetData(int i)
        {
            throw new NotImplementedException();
        }

        public virtual string GetDataTypeName(int i)
        {
            throw new NotImplementedException();
        }

        public virtual DateTime GetDateTime(int i)
        {
            throw new NotImplementedException();
        }

        public virtual decimal GetDecimal(int i)
        {
            throw new NotImplementedException();
        }

        public virtual double GetDouble(int i)
        {
            throw new NotImplementedException();
        }

        public virtual Type GetFieldType(int i)
        {
            throw new NotImplementedException();
        }

        public virtual float GetFloat(int i)
        {
            throw new NotImplementedException();
        }

        public virtual Guid GetGuid(int i)
        {
            throw new NotImplementedException();
        }

        public virtual short GetInt16(int i)
        {
            throw new NotImplementedException();
        }

        public virtual int GetInt32(int i)
        {
            throw new NotImplementedException();
        }

        public virtual long GetInt64(int i)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Takes the i-th key, in the same order that GetCurrentFieldType uses for the labels.
        /// </summary>
        public string GetName(int i)
        {
            return this.TableColumns.Keys.ElementAt(i);
        }

        public virtual int GetOrdinal(string name)
        {
            throw new NotImplementedException();
        }

        public virtual DataTable GetSchemaTable()
        {
            throw new NotImplementedException();
        }

        public virtual string GetString(int i)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns null instead of throwing when there is no current row, i is out of range, the
        /// row lacks the column, or the text does not parse for the column's label.
        /// </summary>
        public object GetValue(int i)
        {
            Dictionary<string, XElement> row = this.enumerator.Current;

            object retval = null;
            try 
	        {	        
		        // A negative i passes this check, but then ElementAt throws and the outer catch
		        // turns the result into null.
		        if (row != null && i < this.TableColumns.Count)
                {
                    string columnName = this.GetName(i);
                    if (row.ContainsKey(columnName) && row[columnName] != null)
	                {
                        // The column's type label chooses the conversion. Any label not listed
                        // here falls to the default case and returns the trimmed text.
                        switch (this.GetCurrentFieldType(i))
                        {
                            case "Число": 
                                decimal decRetVal;
                                // Commas become dots and the text is parsed with the invariant
                                // culture, so "12.50" and "12,50" are both 12.5 in any culture.
                                if (decimal.TryParse(row[columnName].Value.Replace(',', '.').Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out decRetVal))
                                    retval = decRetVal;
                                else
                                    retval = null;
                                break;
                            case "Дата":
                                DateTime dtRetVal;
                                // Parsed with the current culture, unlike numbers, so the accepted
                                // date formats depend on the machine's settings.
                                if (DateTime.TryParse(row[columnName].Value, out dtRetVal))
                                {
                                    // A text such as 01.01.1700 parses, but its year is below
                                    // 1753, so the value comes back as null.
                                    if (dtRetVal.Year >= 1753)
                                        retval = dtRetVal;
                                    else
                                        retval = null;
                                }
                                else
                                    retval = null;
                                break;
                            case "Булево":
                                bool boolRetVal;
                                // bool.TryParse accepts only true or false, ignoring case and
                                // surrounding whitespace, so text such as 1 or yes yields null.
                                if (bool.TryParse(row[columnName].Value, out boolRetVal))
                                    retval = boolRetVal;
                                else
                                    retval = null;
                                break;
                            case "GUID":
                                try
                                {
                                    // Trimmed before the empty check, so a value made only of
                                    // whitespace yields null instead of reaching Parse.
                                    string guidText = row[columnName].Value.Trim();
                                    // SqlGuid.Parse throws FormatException on malformed text,
                                    // which the catch below turns into null. On success, Value
                                    // returns the System.Guid.
                                    if (!string.IsNullOrEmpty(guidText))
                                        retval = SqlGuid.Parse(guidText).Value;
                                    else
                                        retval = null;
                                }
                                catch (FormatException)
                                {
                                    retval = null;
                                }
                                break;
                            default:
                                // An empty element returns an empty string here, not null.
                                retval = row[columnName].Value.Trim();
                                break;
                        }
	                }
                }
	        }
	        catch(Exception)
	        {	
		        // Any other exception also becomes null, so a caller cannot tell bad data apart
		        // from a failure.
		        retval = null;
	        }
            
            
            return retval;
        }

        public virtual int GetValues(object[] values)
        {
            throw new NotImplementedException();
        }

        public virtual bool IsDBNull(int i)
        {
            throw new NotImplementedException();
        }

        public virtual bool NextResult()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The first call starts parsing the XML. Returns false once the stream is exhausted, and
        /// from then on GetValue sees the last Current.
        /// </summary>
        public bool Read()
        {
            return this.enumerator.MoveNext();
        }

        /// <summary>
        /// Example: the name {Code} becomes Code. Only spaces and braces at the ends are removed.
        /// </summary>
        private static string TrimmedColumnName(string sourceColumnName)
        {
            return sourceColumnName.Trim(' ', '{', '}');
        }

        /// <summary>
        /// Turns one matched element into rows. A record set gives one row per record, and any
        /// other element gives a single row built from its direct children. Child names must stay
        /// unique within a row, because Dictionary.Add throws on a duplicate key.
        /// </summary>
        private List<Dictionary<string, XElement>> GetProceededRows(XElement element)
        {
            var retval = new List<Dictionary<string, XElement>>();
            if (element.Name.ToString().Contains(Constants.RegisterRecordSet))
            {
                // Only Record elements under Records count. Records nested any deeper are not
                // visited.
                var recordElements = element.Elements(Constants.Records).Elements(Constants.Record);
                foreach (var recordElement in recordElements)
                {
                    var row = new Dictionary<string, XElement>();
                    // RecordRef holds the Recorder's type attribute, or an empty string when the
                    // Recorder or its attribute is missing.
                    var recorderAttributeValue = string.Empty;
                    var recorderElement = recordElement.Element(Constants.Recorder);
                    if (recorderElement != null)
                    {
                        var attr = recorderElement.Attribute(XName.Get(Constants.Type, @"http://www.w3.org/2001/XMLSchema-instance"));
                        if (attr != null)
                            recorderAttributeValue = attr.Value;
                    }

                    // Added before the children, so every record row has RecordRef. A child
                    // element with that same name would then make Add throw.
                    row.Add("RecordRef", new XElement("RecordRef", recorderAttributeValue));

                    foreach (var recordChildElement in recordElement.Elements())
                    {
                        var childName = recordChildElement.Name.ToString();                        
                        // The ExtDimensions container itself is not stored. Its typed children are
                        // flattened into columns named by GetFieldName.
                        if (childName.StartsWith(Constants.ExtDimensions))
                        {
                            foreach (var fieldElement in recordChildElement.Elements())
                            {
                                // The dimension type fields carry no value for a column, so they
                                // are skipped.
                                if (fieldElement.Name.ToString() == Constants.ExtDimensionTypeDr || fieldElement.Name.ToString() == Constants.ExtDimensionTypeCr)
                                    continue;

                                var attr = fieldElement.Attribute(XName.Get(Constants.Type, @"http://www.w3.org/2001/XMLSchema-instance"));
                                if (attr != null)
                                {
                                    // Example: a child typed CatalogRef.Контрагенты inside
                                    // ExtDimensionsDr becomes DEP_DR. Inside ExtDimensionsCr it
                                    // becomes DEP_CR.
                                    var fieldName = GetFieldName(attr.Value, childName, Constants.ExtDimensionsDr);
                                    // An unknown type gives an empty name and is dropped. When two
                                    // fields map to the same column, the first one is kept.
                                    if (!string.IsNullOrEmpty(fieldName) && !row.ContainsKey(fieldName)) 
                                        row.Add(fieldName, fieldElement);
                                }
                            }
                            continue;
                        }

                        // The text is replaced by a numeric code in a new element. Example:
                        // Внебюджет gives 2, and any value not listed gives 0.
                        if (childName.Equals("КВД", StringComparison.OrdinalIgnoreCase))
                        {
                            var code = "0";
                            switch (recordChildElement.Value)
                            {
                                case "Бюджет":
                                    code = "1";
                                    break;
                                case "Внебюджет":
                                    code = "2";
                                    break;
                                case "ВременноеРаспоряжение":
                                    code = "3";
                                    break;
                                case "СубсидииНаГосзадание":
                                    code = "4";
                                    break;
                                case "СубсидииНаИныеЦели":
                                    code = "5";
                                    break;
                                case "БюджетныеИнвестиции":
                                    code = "6";
                                    break;
                                case "СредстваОМС":
                                    code = "7";
                                    break;
                            }
                            row.Add(childName, new XElement(childName, code));
                        }
                        else if (childName.Equals(Constants.ХарактеристикаДвиженияДт, StringComparison.OrdinalIgnoreCase) ||
                            childName.Equals(Constants.ХарактеристикаДвиженияКт, StringComparison.OrdinalIgnoreCase))
                        {
                            var attr = recordChildElement.Attribute(XName.Get(Constants.Type, @"http://www.w3.org/2001/XMLSchema-instance"));
                            if (attr != null)
                            {
                                // The Дт constant is passed as dtFieldName, so the Дт child
                                // produces _DR names and the Кт child produces _CR names.
                                var fieldName = GetFieldName(attr.Value, childName, Constants.ХарактеристикаДвиженияДт);

                                // Example: a КОСГУ reference under ХарактеристикаДвиженияКт maps
                                // to SGU_CR and is stored as EKR_CR. This keeps it apart from the
                                // SGU columns that come from ExtDimensions.
                                if (fieldName.Equals("SGU_CR", StringComparison.OrdinalIgnoreCase))
                                    fieldName = "EKR_CR";
                                if (fieldName.Equals("SGU_DR", StringComparison.OrdinalIgnoreCase))
                                    fieldName = "EKR_DR";
                            

                                if (!string.IsNullOrEmpty(fieldName))
                                {
                                    if (!row.ContainsKey(fieldName))
                                        row.Add(fieldName, recordChildElement);
                                    else
                                    {
                                        // The earlier element is replaced only when its text is
                                        // the all-zero GUID string. Otherwise the first element
                                        // stays.
                                        if (row[fieldName].Value == "00000000-0000-0000-0000-000000000000")
                                            row[fieldName] = recordChildElement;
                                    }
                                }
                            }
                            // The child's own name is always added, with empty text, whether or
                            // not the type attribute was present.
                            row.Add(childName, new XElement(childName, string.Empty));
                        }
                        else
                            row.Add(TrimmedColumnName(childName), recordChildElement);
                    }
                    retval.Add(row);
                }
            }
            else
            {
                // Only direct children become columns. Their nested elements stay inside the
                // stored XElement, and its Value concatenates their text.
                var row = new Dictionary<string, XElement>();
                foreach (var fieldElement in element.Elements())
                {
                    row.Add(TrimmedColumnName(fieldElement.Name.ToString()), fieldElement);
                }

                retval.Add(row);
            }
            

            return retval;
        }

        /// <summary>
        /// Reads lazily. Each matched element is parsed into rows only when the enumerator moves
        /// past the rows before it.
        /// </summary>
        private IEnumerable<Dictionary<string, XElement>> GetXmlStream()
        {
            using (var xmlReader = this.xmlReader)
            {
                // Skips the declaration, comments and whitespace so the loop starts on the first
                // content node.
                xmlReader.MoveToContent();
                while (!xmlReader.EOF)
                {
                    // Name is the qualified name, including any prefix. Matching elements are
                    // found at any depth, except inside an element already consumed.
                    if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == this.tableName)
                    {
                        // ReadFrom consumes the whole element and leaves the reader on the node
                        // after it. That is why the continue below skips Read: calling it would
                        // step past a sibling.
                        var rowElement = XNode.ReadFrom(xmlReader) as XElement;
                        if (rowElement != null)
                        {
                            var rowsList = GetProceededRows(rowElement);
                            foreach (var row in rowsList)
                            {
                                yield return row;
                            }
                            continue;
                        }
                    }
                    // Any node that is not a match advances by one step, which descends into
                    // elements.
                    xmlReader.Read();
                }
            }
        }

        /// <summary>
        /// Maps a type attribute value to a column prefix. The suffix is _DR when fieldName equals
        /// dtFieldName and _CR otherwise. Several types share the AP2 prefix, and any type not
        /// listed returns an empty string.
        /// </summary>
        private string GetFieldName(string attributeValue, string fieldName, string dtFieldName)
        {
            var retval = string.Empty;
            switch (attributeValue)
            {
                case "CatalogRef.Контрагенты":
                    retval = "DEP" + (fieldName == dtFieldName ? "_DR" : "_CR");
                    break;
                case "CatalogRef.Номенклатура":
                    retval = "NOMEN" + (fieldName == dtFieldName ? "_DR" : "_CR");
                    break;
                case "CatalogRef.ОсновныеСредства":
                    retval = "INV" + (fieldName == dtFieldName ? "_DR" : "_CR");
                    break;
                case "CatalogRef.КОСГУ":
                    retval = "SGU" + (fieldName == dtFieldName ? "_DR" : "_CR");
                    break;
                case "CatalogRef.Договоры":
                    retval = "AP1" + (fieldName == dtFieldName ? "_DR" : "_CR");
                    break;
                case "CatalogRef.ЦМО":
                    retval = "EMP" + (fieldName == dtFieldName ? "_DR" : "_CR");
                    break;
                case "CatalogRef.ДополнительнаяБюджетнаяКлассификация":
                    retval = "AP2" + (fieldName == dtFieldName ? "_DR" : "_CR");
                    break;
                case "CatalogRef.НаправленияДеятельности":
                    retval = "ND" + (fieldName == dtFieldName ? "_DR" : "_CR");
                    break;
                case "CatalogRef.БСО":
                    retval = "BSO" + (fieldName == dtFieldName ? "_DR" : "_CR");
                    break;
                case "CatalogRef.ВидыНалоговИПлатежей":
                    retval = "AP2" + (fieldName == dtFieldName ? "_DR" : "_CR");
                    break;
                case "CatalogRef.ВидыЦелевыхСредств":
                    retval = "AP2" + (fieldName == dtFieldName ? "_DR" : "_CR");
                    break;
                case "CatalogRef.РазделыЛицевыхСчетов":
                    retval = "DEP_ACC" + (fieldName == dtFieldName ? "_DR" : "_CR");
                    break;
            }
            
            return retval;
        }
    }
}
