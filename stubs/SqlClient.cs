// Stand-in for System.Data.SqlClient (SqlConnection, SqlCommand, SqlBulkCopy) on SQLite files through
// Microsoft.Data.Sqlite, since no SQL Server runs here. "Data source" names the server's folder and
// "Initial catalog" the database's folder inside it; each schema is the file <schema>.db there,
// attached under the schema's name, so that schema.table names run as written.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public class SqlConnection
    {
        private SqliteConnection inner;

        public string ConnectionString { get; set; }

        public SqlConnection()
        {
        }

        public SqlConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        internal SqliteConnection Inner
        {
            get { return inner; }
        }

        /// <summary>
        /// The database's folder: Initial catalog inside Data source.
        /// </summary>
        internal static string Folder(string connectionString)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            return Path.Combine(Convert.ToString(builder["Data source"]), Convert.ToString(builder["Initial catalog"]));
        }

        /// <summary>
        /// The schemas whose files the database's folder holds.
        /// </summary>
        internal static IEnumerable<string> Schemas(string folder)
        {
            return Directory.GetFiles(folder, "*.db").Select(Path.GetFileNameWithoutExtension);
        }

        public void Open()
        {
            string folder = Folder(ConnectionString);
            if (!Directory.Exists(folder))
                throw new InvalidOperationException(String.Format("Cannot open database folder {0}", Path.GetFullPath(folder)));

            inner = new SqliteConnection("Data Source=:memory:;Pooling=False");
            inner.Open();
            // dbo always exists; sys holds what the stand-in remembers of partitioning.
            bool newCatalog = !File.Exists(Path.Combine(folder, "sys.db"));
            foreach (string schema in new[] { "dbo", "sys" }.Union(Schemas(folder), StringComparer.OrdinalIgnoreCase))
            {
                Command("ATTACH DATABASE @p0 AS [" + schema + "]", Path.Combine(folder, schema + ".db")).ExecuteNonQuery();
                // Write-ahead logging lets a reader of a table stay open while another connection
                // writes to the same file, as with a source and destination in one database.
                Command("PRAGMA [" + schema + "].journal_mode = WAL").ExecuteNonQuery();
            }
            if (newCatalog)
            {
                Command("CREATE TABLE IF NOT EXISTS sys.partition_functions (name TEXT PRIMARY KEY);" +
                        "CREATE TABLE IF NOT EXISTS sys.partition_range_values (function_name TEXT, value INTEGER, PRIMARY KEY (function_name, value));" +
                        "CREATE TABLE IF NOT EXISTS sys.partition_schemes (name TEXT PRIMARY KEY, function_name TEXT);" +
                        "CREATE TABLE IF NOT EXISTS sys.partitioned_tables (schema_name TEXT, table_name TEXT, scheme_name TEXT, column_name TEXT, PRIMARY KEY (schema_name, table_name))").ExecuteNonQuery();
            }
        }

        public void Close()
        {
            if (inner != null)
                inner.Dispose();
            inner = null;
        }

        /// <summary>
        /// A command on this open connection with the values bound to @p0, @p1, ...
        /// </summary>
        internal SqliteCommand Command(string sql, params object[] values)
        {
            SqliteCommand command = inner.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            return command;
        }

        /// <summary>
        /// The names bracketed and joined by commas, as in a column list.
        /// </summary>
        internal static string Names(IEnumerable<string> names)
        {
            return String.Join(", ", names.Select(n => "[" + n + "]"));
        }

        /// <summary>
        /// Every row the query returns.
        /// </summary>
        internal List<object[]> Rows(string sql, params object[] values)
        {
            List<object[]> result = new List<object[]>();
            using (SqliteDataReader reader = Command(sql, values).ExecuteReader())
            {
                while (reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    result.Add(row);
                }
            }
            return result;
        }

        /// <summary>
        /// The first column of every row the query returns.
        /// </summary>
        internal List<T> Column<T>(string sql, params object[] values)
        {
            return Rows(sql, values).Select(row => (T)row[0]).ToList();
        }

        /// <summary>
        /// Opens a connection on connectionString, runs work on it and closes it.
        /// </summary>
        internal static T Run<T>(string connectionString, Func<SqlConnection, T> work)
        {
            SqlConnection connection = new SqlConnection(connectionString);
            connection.Open();
            try
            {
                return work(connection);
            }
            finally
            {
                connection.Close();
            }
        }
    }

    /// <summary>
    /// Runs T-SQL on SQLite, bridging what differs in what the program sends: GETDATE (), SELECT TOP n,
    /// and COUNT giving an int.
    /// </summary>
    public class SqlCommand
    {
        private readonly SqliteCommand inner = new SqliteCommand();

        public SqlConnection Connection { get; set; }

        public SqlCommand(string commandText)
        {
            Match top = Regex.Match(commandText, @"^\s*SELECT\s+TOP\s+(\d+)\s", RegexOptions.IgnoreCase);
            if (top.Success)
                commandText = "SELECT " + commandText.Substring(top.Length).TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[1].Value;
            inner.CommandText = Regex.Replace(commandText, @"GETDATE\s*\(\s*\)", "datetime('now', 'localtime')", RegexOptions.IgnoreCase);
        }

        public SqlCommand(string commandText, SqlConnection connection) : this(commandText)
        {
            Connection = connection;
        }

        public SqliteParameterCollection Parameters
        {
            get { return inner.Parameters; }
        }

        private SqliteCommand Bound()
        {
            inner.Connection = Connection.Inner;
            return inner;
        }

        public IDataReader ExecuteReader(CommandBehavior behavior)
        {
            return Bound().ExecuteReader(behavior);
        }

        public object ExecuteScalar()
        {
            object result = Bound().ExecuteScalar();
            return result is long ? Convert.ToInt32(result) : result;
        }

        public int ExecuteNonQuery()
        {
            return Bound().ExecuteNonQuery();
        }
    }

    public enum SqlBulkCopyOptions
    {
        // SQLite locks the whole file for every write, so a table lock holds by itself.
        TableLock
    }

    public class SqlBulkCopyColumnMappingCollection : List<KeyValuePair<string, string>>
    {
        public void Add(string sourceColumn, string destinationColumn)
        {
            Add(new KeyValuePair<string, string>(sourceColumn, destinationColumn));
        }
    }

    public class SqlBulkCopy
    {
        private readonly SqlConnection connection;

        public string DestinationTableName { get; set; }

        public int BulkCopyTimeout { get; set; }

        public SqlBulkCopyColumnMappingCollection ColumnMappings { get; } = new SqlBulkCopyColumnMappingCollection();

        public SqlBulkCopy(string connectionString, SqlBulkCopyOptions copyOptions)
        {
            connection = new SqlConnection(connectionString);
        }

        /// <summary>
        /// Inserts every row of reader into DestinationTableName, in one transaction, through
        /// ColumnMappings.
        /// </summary>
        public void WriteToServer(IDataReader reader)
        {
            connection.Open();
            using (SqliteTransaction transaction = connection.Inner.BeginTransaction())
            {
                SqliteCommand insert = connection.Command(String.Format("INSERT INTO {0} ({1}) VALUES ({2})",
                    DestinationTableName,
                    SqlConnection.Names(ColumnMappings.Select(m => m.Value)),
                    String.Join(", ", ColumnMappings.Select((m, i) => "@p" + i))), new object[ColumnMappings.Count]);
                int[] ordinals = ColumnMappings.Select(m => reader.GetOrdinal(m.Key)).ToArray();
                while (reader.Read())
                {
                    for (int i = 0; i < ordinals.Length; i++)
                        insert.Parameters[i].Value = reader.GetValue(ordinals[i]);
                    insert.ExecuteNonQuery();
                }
                transaction.Commit();
            }
        }

        public void Close()
        {
            connection.Close();
        }
    }
}
