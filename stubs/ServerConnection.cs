// Stand-in for SQL Server's ConnectionInfo (Microsoft.SqlServer.Management.Common.ServerConnection):
// a server is a folder of database folders, reached through the SqlClient stand-in.
using System;
using System.Data.Common;
using System.Data.SqlClient;

namespace Microsoft.SqlServer.Management.Common
{
    public class ServerConnection
    {
        private SqlConnection session;

        public ServerConnection(string serverInstance)
        {
            ServerInstance = serverInstance;
        }

        public string ServerInstance { get; }

        public string ConnectionString { get; set; }

        public void Connect()
        {
            session = new SqlConnection(ConnectionString);
            session.Open();
        }

        public void Disconnect()
        {
            session.Close();
        }

        /// <summary>
        /// This connection's string, pointed at the named database.
        /// </summary>
        internal string ConnectionStringFor(string database)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
            builder["Initial catalog"] = database;
            return builder.ConnectionString;
        }
    }
}
