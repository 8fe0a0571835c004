// Stand-in for SQL Server Management Objects (SMO), Microsoft.SqlServer.Management.Smo: only the
// members the converter calls. Each Create or Alter writes its T-SQL DDL (CREATE TABLE, ALTER TABLE
// ... ALTER COLUMN, PRIMARY KEY, FOREIGN KEY ... REFERENCES) and runs it on the SqlConnection handed
// to ServerConnection, so it works on a real SQL Server as well as on the stand-in server.
using System.Collections.Generic;
using System.Linq;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Smo
{
    public enum SqlDataType
    {
        NVarCharMax,
        VarBinaryMax,
        Bit,
        TinyInt,
        SmallInt,
        Int,
        BigInt,
        Real,
        Float,
        Decimal,
        Numeric,
        DateTime,
        Time,
        DateTimeOffset,
        UniqueIdentifier
    }

    public enum IndexKeyType
    {
        None,
        DriPrimaryKey
    }

    /// <summary>
    /// Named objects of one parent, found by name; a missing name gives null.
    /// </summary>
    public class SmoCollection<T> : List<T> where T : NamedSmoObject
    {
        public T this[string name]
        {
            get { return this.FirstOrDefault(item => item.Name == name); }
        }
    }

    public abstract class NamedSmoObject
    {
        public string Name { get; protected set; }

        /// <summary>
        /// Bracket-quotes a name, doubling "]" inside it.
        /// </summary>
        internal static string Quote(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }
    }

    /// <summary>
    /// SQL Server column type; NumericPrecision and NumericScale shape only decimal and numeric.
    /// </summary>
    public class DataType
    {
        public DataType(SqlDataType sqlDataType)
        {
            this.SqlDataType = sqlDataType;
            this.NumericPrecision = 18;
            this.NumericScale = 0;
        }

        public SqlDataType SqlDataType { get; private set; }

        public int NumericPrecision { get; set; }

        public int NumericScale { get; set; }

        public static DataType NVarCharMax
        {
            get { return new DataType(SqlDataType.NVarCharMax); }
        }

        public static DataType Bit
        {
            get { return new DataType(SqlDataType.Bit); }
        }

        public static DataType DateTime
        {
            get { return new DataType(SqlDataType.DateTime); }
        }

        public static DataType UniqueIdentifier
        {
            get { return new DataType(SqlDataType.UniqueIdentifier); }
        }

        /// <summary>
        /// Scale comes first: Numeric(4, 38) is numeric(38,4).
        /// </summary>
        public static DataType Numeric(int scale, int precision)
        {
            return new DataType(SqlDataType.Numeric) { NumericPrecision = precision, NumericScale = scale };
        }

        private bool IsNumeric
        {
            get { return this.SqlDataType == SqlDataType.Decimal || this.SqlDataType == SqlDataType.Numeric; }
        }

        /// <summary>
        /// The T-SQL name of the type, e.g. "nvarchar(max)" or "numeric(38,4)".
        /// </summary>
        public override string ToString()
        {
            var name = this.SqlDataType.ToString().ToLowerInvariant();
            if (name.EndsWith("max"))
            {
                return name.Substring(0, name.Length - 3) + "(max)";
            }

            return this.IsNumeric ? name + "(" + this.NumericPrecision + "," + this.NumericScale + ")" : name;
        }

        public override bool Equals(object obj)
        {
            var other = obj as DataType;
            return !ReferenceEquals(other, null) && other.ToString() == this.ToString();
        }

        public override int GetHashCode()
        {
            return this.ToString().GetHashCode();
        }

        public static bool operator ==(DataType left, DataType right)
        {
            return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
        }

        public static bool operator !=(DataType left, DataType right)
        {
            return !(left == right);
        }
    }

    public class Server
    {
        public Server(ServerConnection serverConnection)
        {
            this.ConnectionContext = serverConnection;
            this.Databases = new DatabaseCollection(this);
        }

        public ServerConnection ConnectionContext { get; private set; }

        public DatabaseCollection Databases { get; private set; }
    }

    /// <summary>
    /// Gives a Database object for any name; the database itself is the one the connection opened.
    /// </summary>
    public class DatabaseCollection
    {
        private readonly Server server;
        private readonly Dictionary<string, Database> databases = new Dictionary<string, Database>();

        internal DatabaseCollection(Server server)
        {
            this.server = server;
        }

        public Database this[string name]
        {
            get
            {
                if (!this.databases.ContainsKey(name))
                {
                    this.databases.Add(name, new Database(this.server, name));
                }

                return this.databases[name];
            }
        }
    }

    /// <summary>
    /// Tables holds the tables created through this object.
    /// </summary>
    public class Database : NamedSmoObject
    {
        public Database(Server parent, string name)
        {
            this.Parent = parent;
            this.Name = name;
            this.Tables = new SmoCollection<Table>();
        }

        public Server Parent { get; private set; }

        public SmoCollection<Table> Tables { get; private set; }

        internal void Execute(string statement)
        {
            this.Parent.ConnectionContext.ExecuteNonQuery(statement);
        }
    }

    /// <summary>
    /// A table of the dbo schema.
    /// </summary>
    public class Table : NamedSmoObject
    {
        public Table(Database parent, string name)
        {
            this.Parent = parent;
            this.Name = name;
            this.Columns = new SmoCollection<Column>();
        }

        public Database Parent { get; private set; }

        public SmoCollection<Column> Columns { get; private set; }

        internal string QuotedName
        {
            get { return "dbo." + Quote(this.Name); }
        }

        /// <summary>
        /// CREATE TABLE with every column nullable.
        /// </summary>
        public void Create()
        {
            this.Parent.Execute("CREATE TABLE " + this.QuotedName + " (" +
                                string.Join(", ", this.Columns.Select(column => column.Definition)) + ")");
            this.Parent.Tables.Add(this);
        }
    }

    public class Column : NamedSmoObject
    {
        public Column(Table parent, string name)
        {
            this.Parent = parent;
            this.Name = name;
        }

        public Table Parent { get; private set; }

        public DataType DataType { get; set; }

        internal string Definition
        {
            get { return Quote(this.Name) + " " + this.DataType + " NULL"; }
        }

        /// <summary>
        /// ALTER TABLE ... ALTER COLUMN to the current DataType.
        /// </summary>
        public void Alter()
        {
            this.Parent.Parent.Execute("ALTER TABLE " + this.Parent.QuotedName + " ALTER COLUMN " + this.Definition);
        }
    }

    public class IndexedColumn : NamedSmoObject
    {
        public IndexedColumn(Index index, string name)
        {
            this.Name = name;
        }
    }

    /// <summary>
    /// Only a primary key is written: ALTER TABLE ... ADD CONSTRAINT ... PRIMARY KEY.
    /// </summary>
    public class Index : NamedSmoObject
    {
        public Index(Table parent, string name)
        {
            this.Parent = parent;
            this.Name = name;
            this.IndexedColumns = new SmoCollection<IndexedColumn>();
        }

        public Table Parent { get; private set; }

        public IndexKeyType IndexKeyType { get; set; }

        public SmoCollection<IndexedColumn> IndexedColumns { get; private set; }

        public void Create()
        {
            this.Parent.Parent.Execute("ALTER TABLE " + this.Parent.QuotedName + " ADD CONSTRAINT " + Quote(this.Name) +
                                       " PRIMARY KEY (" + string.Join(", ", this.IndexedColumns.Select(column => Quote(column.Name))) + ")");
        }
    }

    public class ForeignKeyColumn : NamedSmoObject
    {
        public ForeignKeyColumn(ForeignKey foreignKey, string name, string referencedColumn)
        {
            this.Name = name;
            this.ReferencedColumn = referencedColumn;
        }

        public string ReferencedColumn { get; private set; }
    }

    /// <summary>
    /// ALTER TABLE ... ADD CONSTRAINT ... FOREIGN KEY ... REFERENCES dbo.[ReferencedTable].
    /// </summary>
    public class ForeignKey : NamedSmoObject
    {
        public ForeignKey(Table parent, string name)
        {
            this.Parent = parent;
            this.Name = name;
            this.Columns = new SmoCollection<ForeignKeyColumn>();
        }

        public Table Parent { get; private set; }

        public SmoCollection<ForeignKeyColumn> Columns { get; private set; }

        public string ReferencedTable { get; set; }

        public void Create()
        {
            this.Parent.Parent.Execute("ALTER TABLE " + this.Parent.QuotedName + " ADD CONSTRAINT " + Quote(this.Name) +
                                       " FOREIGN KEY (" + string.Join(", ", this.Columns.Select(column => Quote(column.Name))) + ")" +
                                       " REFERENCES dbo." + Quote(this.ReferencedTable) +
                                       " (" + string.Join(", ", this.Columns.Select(column => Quote(column.ReferencedColumn))) + ")");
        }
    }
}
