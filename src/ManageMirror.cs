/*
 * Holds the settings for one SQL Server database and hands out SMO objects, connection strings and
 * a status logger built from them. DatabaseConnection builds its connection string from the
 * server, database and login fields. It creates one SMO Server and one Database the first time
 * each is read and keeps them for later reads. Every DatabaseConnection owns a DatabaseLogger that
 * points back at it. The logger creates a Mirror.PartitionStatus table through the cached Database
 * and writes rows to it through fresh ADO.NET connections, so VerifyMetadata has to run on a
 * database before UpdateStatus can succeed there.
 */
using System;
using System.Linq;
using System.IO;
using Microsoft.SqlServer.Management.Smo;
using System.Data;
using System.Data.SqlClient;
using Microsoft.SqlServer.Management.Common;
using PartitionManagement;

namespace MirrorManager
{
    /// <summary>
    /// Settings are plain fields, while the Server and Database objects derived from them are
    /// created on first read and then kept. Changing ServerName or DatabaseName after those reads
    /// does not change the cached objects.
    /// </summary>
    public class DatabaseConnection
    {
        private string name;
        private string serverName;
        private string databaseName;
        private bool useIntegratedSecurity;
        private string userName;
        private string password;
        /// <summary>
        /// Cached SMO objects, null until the Database or Server property is first read.
        /// </summary>
        private Database database;
        private Server server;
        private DatabaseLogger logger;

        public DatabaseLogger Logger
        {
            get { return logger; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string ServerName
        {
            get { return serverName; }
            set { serverName = value; }
        }

        public string DatabaseName
        {
            get { return databaseName; }
            set { databaseName = value; }
        }

        public bool UseIntegratedSecurity
        {
            get { return useIntegratedSecurity; }
            set { useIntegratedSecurity = value; }
        }

        public string UserName
        {
            get { return userName; }
            set { userName = value; }
        }

        public string Password
        {
            get { return password; }
            set { password = value; }
        }

        public DatabaseConnection()
        {
            // The logger keeps a reference to this object and calls connectionString() on each
            // write, so it uses the login settings as they stand at that moment.
            logger = new DatabaseLogger(this);
        }

        /// <summary>
        /// Builds the string from the current field values on each call. With integrated security
        /// the user name and password are left out. Otherwise both are appended: server S, database
        /// D, user u and password p give "Data source=S;Initial catalog=D;user=u;password=p;".
        /// </summary>
        public string connectionString()
        {
            string cs = String.Format("Data source={0};Initial catalog={1};", serverName, databaseName);

            if (useIntegratedSecurity)
            {
                cs += "Integrated Security=true;";
            }
            else
            {
                cs += String.Format("user={0};password={1};", userName, password);
            }

            return cs;
        }

        /// <summary>
        /// Throws ApplicationException when ServerName is null or empty, and checks this on every
        /// read even after the Server has been cached. The first successful read builds a
        /// ServerConnection carrying connectionString() and wraps it in an SMO Server, which later
        /// reads return.
        /// </summary>
        public Server Server
        {
            get
            {
                if (String.IsNullOrEmpty(serverName))
                {
                    throw new ApplicationException(String.Format("No server name provided for connection {0}", name));
                }

                if (server == null)
                {
                    ServerConnection connection = new ServerConnection(serverName);
                    connection.ConnectionString = connectionString();
                    server = new Server(connection);
                }
                return server;
            }
        }

        /// <summary>
        /// Returns a new ServerConnection on every call, which the caller connects and disconnects
        /// itself. Reading Server first applies its server-name check and may create the cached
        /// Server.
        /// </summary>
        public ServerConnection GetConnection()
        {
            ServerConnection connection = new ServerConnection(Server.Name);
            connection.ConnectionString = connectionString();
            return connection;
        }

        /// <summary>
        /// Throws ApplicationException when DatabaseName is null or empty. The first read looks the
        /// name up in Server.Databases and keeps that object for later reads.
        /// </summary>
        public Database Database
        {
            get
            {
                if (String.IsNullOrEmpty(databaseName))
                {
                    throw new ApplicationException(String.Format("No database name provided for connection {0}", name));
                }
                if (database == null)
                {
                    database = Server.Databases[databaseName];
                }
                return database;
            }
        }
    }

    /// <summary>
    /// Records the load status of each partition in the Mirror.PartitionStatus table of the
    /// database its DatabaseConnection points to.
    /// </summary>
    public class DatabaseLogger
    {
        private DatabaseConnection databaseConnection;

        public DatabaseLogger(DatabaseConnection databaseConnection)
        {
            this.databaseConnection = databaseConnection;
        }

        /// <summary>
        /// Creates the Mirror schema and the PartitionStatus table only when they are missing, so
        /// repeated calls leave existing objects and rows alone. TableName and PartitionKey are
        /// non-nullable because together they form the StatusPK primary key. That key allows one
        /// row per table and partition key, and UpdateStatus depends on it.
        /// </summary>
        public void VerifyMetadata()
        {
            if (!databaseConnection.Database.Schemas.Contains("Mirror"))
            {
                Schema mirrorSchema = new Schema(databaseConnection.Database, "Mirror");
                mirrorSchema.Create();
            }

            if (!databaseConnection.Database.Tables.Contains("PartitionStatus", "Mirror"))
            {
                Table partitionTable = new Table(databaseConnection.Database, "PartitionStatus", "Mirror");
                Column tableNameColumn = new Column(partitionTable, "TableName", DataType.VarChar(100));
                Column partitionKeyColumn = new Column(partitionTable, "PartitionKey", DataType.Int);
                Column statusColumn = new Column(partitionTable, "Status", DataType.VarChar(100));
                Column isAvailableColumn = new Column(partitionTable, "IsAvailable", DataType.Bit);
                Column lastUpdateColumn = new Column(partitionTable, "LastUpdate", DataType.DateTime);

                tableNameColumn.Nullable = false;
                partitionKeyColumn.Nullable = false;
                partitionTable.Columns.Add(tableNameColumn);
                partitionTable.Columns.Add(partitionKeyColumn);
                partitionTable.Columns.Add(statusColumn);
                partitionTable.Columns.Add(isAvailableColumn);
                partitionTable.Columns.Add(lastUpdateColumn);

                // The key index is added to the table's Indexes before Create, so the table and
                // its primary key are created in the same step.
                Index primaryKeyIndex = new Index(partitionTable, "StatusPK");
                primaryKeyIndex.IndexKeyType = IndexKeyType.DriPrimaryKey;


                primaryKeyIndex.IndexedColumns.Add(new IndexedColumn(primaryKeyIndex, "TableName"));
                primaryKeyIndex.IndexedColumns.Add(new IndexedColumn(primaryKeyIndex, "PartitionKey"));

                partitionTable.Indexes.Add(primaryKeyIndex);
                partitionTable.Create();
            }
        }

        /// <summary>
        /// Inserts or updates the row for (tableName, partitionKey). It counts matching rows, then
        /// runs either the UPDATE or the INSERT on the same connection, and both stamp LastUpdate
        /// with the server's GETDATE(). Null tableName or status are stored as empty strings, and
        /// isAvailable is sent as 1 or 0. Example: UpdateStatus("dbo.T", 7, "LOADED", true) on an
        /// empty table inserts (dbo.T, 7, LOADED, 1, now), and a later call with "DELETED", false
        /// updates that same row.
        /// </summary>
        public void UpdateStatus(string tableName, int partitionKey, string status, bool isAvailable)
        {
            // Locking this logger makes the count-then-write pair run one caller at a time among
            // callers that share this DatabaseConnection. The lock has no effect on other logger
            // instances or other processes.
            lock (this)
            {
                string checkSQL = "SELECT COUNT (TableName) FROM Mirror.PartitionStatus WHERE TableName = @TableName AND PartitionKey = @PartitionKey";
                string updateSQL = "UPDATE Mirror.PartitionStatus SET Status = @Status, IsAvailable = @IsAvailable, LastUpdate = GETDATE () WHERE TableName = @TableName AND PartitionKey = @PartitionKey";
                string insertSQL = "INSERT INTO Mirror.PartitionStatus (TableName, PartitionKey, Status, IsAvailable, LastUpdate) VALUES (@TableName, @PartitionKey, @Status, @IsAvailable, GETDATE ())";

                string tableNameValue = tableName ?? String.Empty;
                string statusValue = status ?? String.Empty;
                int isAvailableValue = isAvailable ? 1 : 0;

                // A new connection is opened for each call from the current connection string, and
                // the finally block closes it even when a command throws.
                SqlConnection con = new SqlConnection(databaseConnection.connectionString());
                con.Open();

                try
                {
                    SqlCommand select = new SqlCommand(checkSQL, con);
                    select.Parameters.AddWithValue("@TableName", tableNameValue);
                    select.Parameters.AddWithValue("@PartitionKey", partitionKey);

                    // COUNT returns an int, so the scalar unboxes directly. Any value above zero
                    // takes the update path.
                    bool exists = (int)select.ExecuteScalar() > 0;

                    if (exists)
                    {
                        SqlCommand update = new SqlCommand(updateSQL, con);
                        update.Parameters.AddWithValue("@Status", statusValue);
                        update.Parameters.AddWithValue("@IsAvailable", isAvailableValue);
                        update.Parameters.AddWithValue("@TableName", tableNameValue);
                        update.Parameters.AddWithValue("@PartitionKey", partitionKey);
                        update.ExecuteNonQuery();
                    }
                    else
                    {
                        SqlCommand insert = new SqlCommand(insertSQL, con);
                        insert.Parameters.AddWithValue("@TableName", tableNameValue);
                        insert.Parameters.AddWithValue("@PartitionKey", partitionKey);
                        insert.Parameters.AddWithValue("@Status", statusValue);
                        insert.Parameters.AddWithValue("@IsAvailable", isAvailableValue);
                        insert.ExecuteNonQuery();
                    }
                }
                finally
                {
                    con.Close();
                }
            }
        }

    }
}
