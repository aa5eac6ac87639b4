// Stand-in for SQL Server Management Objects (Microsoft.SqlServer.Management.Smo) on SQLite files,
// through the SqlClient stand-in: a database is a folder, a schema the file <schema>.db in it, and a
// column keeps its SQL Server type name as its declared type. Partition functions, their boundaries,
// schemes and which table sits on which scheme and column are kept in the folder's sys.db.
// Every lookup reads the files again, so it sees what was created since.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Smo
{
    /// <summary>
    /// Each lookup and write goes through Database, which opens a fresh connection to the folder
    /// for each query, so TableCollection and NamedCollection see every earlier Create, Split or
    /// Merge. Table and Column objects hold what the caller sets until Create or Alter writes it.
    /// </summary>
    public class Server
    {
        private readonly ServerConnection connection;

        public Server(ServerConnection serverConnection)
        {
            connection = serverConnection;
            Databases = new DatabaseCollection(this);
        }

        public string Name
        {
            get { return connection.ServerInstance; }
        }

        // The stand-in answers as SQL Server 2022.
        public int VersionMajor
        {
            get { return 16; }
        }

        public DatabaseCollection Databases { get; }

        internal ServerConnection ConnectionContext
        {
            get { return connection; }
        }
    }

    public class DatabaseCollection
    {
        private readonly Server server;

        internal DatabaseCollection(Server server)
        {
            this.server = server;
        }

        /// <summary>
        /// Null when the server's folder holds no folder of that name.
        /// </summary>
        public Database this[string name]
        {
            get { return Directory.Exists(SqlConnection.Folder(server.ConnectionContext.ConnectionStringFor(name))) ? new Database(server, name) : null; }
        }
    }

    public class Database
    {
        private readonly Server server;

        internal Database(Server server, string name)
        {
            this.server = server;
            Name = name;
            Tables = new TableCollection(this);
            Schemas = new SchemaCollection(this);
            PartitionFunctions = new NamedCollection<PartitionFunction>(this, "partition_functions", n => new PartitionFunction(this, n));
            PartitionSchemes = new NamedCollection<PartitionScheme>(this, "partition_schemes", n => new PartitionScheme(this, n));
        }

        public string Name { get; }

        public TableCollection Tables { get; }

        public SchemaCollection Schemas { get; }

        public NamedCollection<PartitionFunction> PartitionFunctions { get; }

        public NamedCollection<PartitionScheme> PartitionSchemes { get; }

        /// <summary>
        /// This is a fixed name; SMO reads the database's actual default file group.
        /// </summary>
        public string DefaultFileGroup
        {
            get { return "PRIMARY"; }
        }

        internal string ConnectionString
        {
            get { return server.ConnectionContext.ConnectionStringFor(Name); }
        }

        internal T Run<T>(Func<SqlConnection, T> work)
        {
            return SqlConnection.Run(ConnectionString, work);
        }

        internal int Execute(string sql, params object[] values)
        {
            return Run(c => c.Command(sql, values).ExecuteNonQuery());
        }
    }

    /// <summary>
    /// The partition functions or schemes that sys.db names.
    /// </summary>
    public class NamedCollection<T> where T : class
    {
        private readonly Database database;
        private readonly string catalogTable;
        private readonly Func<string, T> load;

        internal NamedCollection(Database database, string catalogTable, Func<string, T> load)
        {
            this.database = database;
            this.catalogTable = catalogTable;
            this.load = load;
        }

        public bool Contains(string name)
        {
            return database.Run(c => c.Rows("SELECT name FROM sys." + catalogTable + " WHERE name = @p0", name).Count > 0);
        }

        public T this[string name]
        {
            get { return Contains(name) ? load(name) : null; }
        }
    }

    public class SchemaCollection
    {
        private readonly Database database;

        internal SchemaCollection(Database database)
        {
            this.database = database;
        }

        public bool Contains(string name)
        {
            // Schema names ignore case, on SQL Server as in SQLite.
            return name == "dbo" || SqlConnection.Schemas(SqlConnection.Folder(database.ConnectionString)).Contains(name, StringComparer.OrdinalIgnoreCase);
        }

        // Lookups read the folder each time, so there is nothing to refresh.
        public void Refresh()
        {
        }
    }

    public class Schema
    {
        private readonly Database database;
        private readonly string name;

        public Schema(Database parent, string name)
        {
            database = parent;
            this.name = name;
        }

        /// <summary>
        /// An empty file is an empty SQLite database.
        /// </summary>
        public void Create()
        {
            File.Create(Path.Combine(SqlConnection.Folder(database.ConnectionString), name + ".db")).Dispose();
        }
    }

    public class TableCollection
    {
        private readonly Database database;

        internal TableCollection(Database database)
        {
            this.database = database;
        }

        public bool Contains(string name, string schema)
        {
            return this[name, schema] != null;
        }

        public Table this[string name, string schema]
        {
            get
            {
                if (!database.Schemas.Contains(schema))
                    return null;
                Table table = new Table(database, name, schema);
                foreach (object[] column in database.Run(c => c.Rows("SELECT name, type, \"notnull\" FROM pragma_table_info(@p0, @p1) ORDER BY cid", name, schema)))
                {
                    table.Columns.Add(new Column(table, (string)column[0], new DataType((string)column[1])) { Nullable = (long)column[2] == 0, Exists = true });
                }
                return table.Columns.Count > 0 ? table : null;
            }
        }
    }

    public class Table
    {
        private readonly Database database;

        public Table(Database parent, string name, string schema)
        {
            database = parent;
            Name = name;
            Schema = schema;
        }

        public string Name { get; }

        public string Schema { get; }

        public ColumnCollection Columns { get; } = new ColumnCollection();

        public List<Index> Indexes { get; } = new List<Index>();

        public bool AnsiNullsStatus { get; set; }

        public bool QuotedIdentifierStatus { get; set; }

        public string PartitionScheme { get; set; }

        public List<PartitionSchemeParameter> PartitionSchemeParameters { get; } = new List<PartitionSchemeParameter>();

        private string FullName
        {
            get { return String.Format("[{0}].[{1}]", Schema, Name); }
        }

        /// <summary>
        /// Creates the table with its primary key, then its other indexes, and records the scheme and
        /// column it is partitioned on.
        /// </summary>
        public void Create()
        {
            // Only the columns and a primary key go into CREATE TABLE, and every other index
            // becomes a plain CREATE INDEX. AnsiNullsStatus and QuotedIdentifierStatus are never
            // used, whereas SMO scripts all of these settings.
            IEnumerable<string> definitions = Columns.Select(c => c.Definition).Concat(Indexes
                .Where(i => i.IndexKeyType == IndexKeyType.DriPrimaryKey)
                .Select(i => "PRIMARY KEY (" + SqlConnection.Names(i.IndexedColumns.Select(c => c.Name)) + ")"));
            database.Run(c =>
            {
                c.Command(String.Format("CREATE TABLE {0} ({1})", FullName, String.Join(", ", definitions))).ExecuteNonQuery();
                foreach (Index index in Indexes.Where(i => i.IndexKeyType != IndexKeyType.DriPrimaryKey))
                    c.Command(String.Format("CREATE INDEX [{0}].[{1}] ON [{2}] ({3})", Schema, index.Name, Name, SqlConnection.Names(index.IndexedColumns.Select(i => i.Name)))).ExecuteNonQuery();
                if (PartitionScheme != null)
                    c.Command("INSERT INTO sys.partitioned_tables (schema_name, table_name, scheme_name, column_name) VALUES (@p0, @p1, @p2, @p3)",
                        Schema, Name, PartitionScheme, PartitionSchemeParameters[0].Name).ExecuteNonQuery();
                return 0;
            });
            foreach (Column column in Columns)
                column.Exists = true;
        }

        /// <summary>
        /// Adds the columns added to Columns since the table was read or created.
        /// </summary>
        public void Alter()
        {
            // Only columns that are not yet written are added. A changed Nullable on a written
            // column is never applied, since this Column has no Alter, unlike SMO's.
            foreach (Column column in Columns.Where(c => !c.Exists))
            {
                database.Execute(String.Format("ALTER TABLE {0} ADD COLUMN {1}", FullName, column.Definition));
                column.Exists = true;
            }
        }

        public void Drop()
        {
            database.Execute(String.Format("DROP TABLE {0}; DELETE FROM sys.partitioned_tables WHERE schema_name = @p0 AND table_name = @p1", FullName), Schema, Name);
        }
    }

    public class ColumnCollection : List<Column>
    {
        public bool Contains(string name)
        {
            return this[name] != null;
        }

        public Column this[string name]
        {
            get { return this.FirstOrDefault(c => String.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }
    }

    public class Column
    {
        public Column(Table parent, string name, DataType dataType)
        {
            Name = name;
            DataType = dataType;
        }

        public string Name { get; }

        public DataType DataType { get; }

        public bool Nullable { get; set; } = true;

        public string Collation { get; set; } = "";

        public bool Computed { get; set; }

        public string ComputedText { get; set; } = "";

        public bool IsPersisted { get; set; }

        public string DefaultSchema { get; set; } = "";

        public bool RowGuidCol { get; set; }

        public bool IsFileStream { get; set; }

        public bool IsSparse { get; set; }

        public bool IsColumnSet { get; set; }

        // Whether the column stands in the table's file yet.
        internal bool Exists { get; set; }

        /// <summary>
        /// Only the name, type and nullability reach the file. Collation, Computed, ComputedText,
        /// RowGuidCol, sparse and the other settings are kept but never written, whereas SMO
        /// scripts them.
        /// </summary>
        internal string Definition
        {
            get { return String.Format("[{0}] {1}{2}", Name, DataType.Name, Nullable ? "" : " NOT NULL"); }
        }
    }

    /// <summary>
    /// A SQL Server type name, such as int, varchar(50) or decimal(18,2).
    /// </summary>
    public class DataType
    {
        internal DataType(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public static DataType Int
        {
            get { return new DataType("int"); }
        }

        public static DataType Bit
        {
            get { return new DataType("bit"); }
        }

        public static DataType DateTime
        {
            get { return new DataType("datetime"); }
        }

        public static DataType VarChar(int maxLength)
        {
            return new DataType(String.Format("varchar({0})", maxLength));
        }

        /// <summary>
        /// A name that SQL Server has no type for is a user-defined type.
        /// </summary>
        public SqlDataType SqlDataType
        {
            get
            {
                SqlDataType type;
                string baseName = Name.Split('(', ' ')[0].Replace("_", "");
                return Enum.TryParse(baseName, true, out type) && Enum.IsDefined(type) ? type : SqlDataType.UserDefinedDataType;
            }
        }

        public XmlDocumentConstraint XmlDocumentConstraint
        {
            get { return SqlDataType == SqlDataType.Xml ? XmlDocumentConstraint.Content : XmlDocumentConstraint.Default; }
        }
    }

    // SQL Server's own type names, compared without case or underscores.
    public enum SqlDataType
    {
        BigInt, Binary, Bit, Char, Date, DateTime, DateTime2, DateTimeOffset, Decimal, Float, Geography, Geometry,
        HierarchyId, Image, Int, Money, NChar, NText, Numeric, NVarChar, Real, SmallDateTime, SmallInt, SmallMoney,
        SqlVariant, SysName, Text, Time, Timestamp, TinyInt, UniqueIdentifier, VarBinary, VarChar, Xml,
        UserDefinedDataType
    }

    public enum XmlDocumentConstraint
    {
        Default,
        Content
    }

    public enum IndexKeyType
    {
        None,
        DriPrimaryKey
    }

    public class Index
    {
        public Index(Table parent, string name)
        {
            Name = name;
        }

        public string Name { get; }

        public IndexKeyType IndexKeyType { get; set; }

        public List<IndexedColumn> IndexedColumns { get; } = new List<IndexedColumn>();
    }

    public class IndexedColumn
    {
        public IndexedColumn(Index parent, string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class PartitionSchemeParameter
    {
        public PartitionSchemeParameter(Table parent, string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public enum RangeType
    {
        Left
    }

    public class PartitionFunctionParameter
    {
        public PartitionFunctionParameter(PartitionFunction parent, DataType dataType)
        {
        }
    }

    /// <summary>
    /// An int partition function, RANGE LEFT. Merges and splits take effect at once, so Alter and
    /// Refresh have nothing left to do.
    /// </summary>
    public class PartitionFunction
    {
        private readonly Database database;

        public PartitionFunction(Database parent, string name)
        {
            database = parent;
            Name = name;
        }

        public string Name { get; }

        public RangeType RangeType { get; set; }

        public List<PartitionFunctionParameter> PartitionFunctionParameters { get; } = new List<PartitionFunctionParameter>();

        /// <summary>
        /// The boundaries, ascending, as boxed Int32.
        /// </summary>
        public object[] RangeValues
        {
            get { return database.Run(c => c.Column<long>("SELECT value FROM sys.partition_range_values WHERE function_name = @p0 ORDER BY value", Name)).Select(v => (object)(int)v).ToArray(); }
        }

        public void Create()
        {
            // Only the name is stored; RangeType and the parameter types are not. Boundaries come
            // only from SplitRangePartition, whereas SMO's Create writes the function with the
            // RangeValues set on it.
            database.Execute("INSERT INTO sys.partition_functions (name) VALUES (@p0)", Name);
        }

        public void MergeRangePartition(object boundary)
        {
            if (database.Execute("DELETE FROM sys.partition_range_values WHERE function_name = @p0 AND value = @p1", Name, boundary) == 0)
                throw new InvalidOperationException(String.Format("{0} has no boundary {1}", Name, boundary));
        }

        public void SplitRangePartition(object boundary)
        {
            // SQL Server refuses a split when the scheme has no next used file group. This stub
            // adds the boundary without that check.
            database.Execute("INSERT INTO sys.partition_range_values (function_name, value) VALUES (@p0, @p1)", Name, boundary);
        }

        public void Alter()
        {
        }

        public void Refresh()
        {
        }
    }

    public class PartitionScheme
    {
        private readonly Database database;

        public PartitionScheme(Database parent, string name)
        {
            database = parent;
            Name = name;
        }

        public string Name { get; }

        public string PartitionFunction { get; set; }

        public List<string> FileGroups { get; } = new List<string>();

        public string NextUsedFileGroup { get; set; }

        public void Create()
        {
            // FileGroups and NextUsedFileGroup are not stored, whereas SMO's Create maps the
            // scheme's partitions onto those file groups.
            database.Execute("INSERT INTO sys.partition_schemes (name, function_name) VALUES (@p0, @p1)", Name, PartitionFunction);
        }

        // Every partition lies in the database's files, so file groups change nothing.
        public void Alter()
        {
        }
    }
}
