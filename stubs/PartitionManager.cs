// Stand-in for the PartitionManagement library, which no registry serves: it switches one partition of
// a table partitioned by the SMO stand-in in and out through a staging table, on SQLite files.
// Partitions are RANGE LEFT: the one that holds a value v runs from the greatest boundary below v,
// exclusive, to the least boundary at or above v, inclusive.
using System;
using System.Data.SqlClient;
using System.Linq;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace PartitionManagement
{
    public class PartitionManager
    {
        private readonly Database database;
        private readonly string schema;
        private readonly string partitionTable;
        private readonly string stagingTable;
        private readonly int partitionRangeValue;

        public PartitionManager(ServerConnection connection, string database, string schema, string partitionTable, string stagingTable, string partitionRangeValue)
        {
            this.database = new Server(connection).Databases[database];
            this.schema = schema;
            this.partitionTable = partitionTable;
            this.stagingTable = stagingTable;
            this.partitionRangeValue = Int32.Parse(partitionRangeValue);
        }

        /// <summary>
        /// An empty staging table with the partitioned table's columns.
        /// </summary>
        public void CreateStgTable()
        {
            Table staging = new Table(database, stagingTable, schema);
            foreach (Column column in database.Tables[partitionTable, schema].Columns)
            {
                staging.Columns.Add(new Column(staging, column.Name, column.DataType) { Nullable = column.Nullable });
            }
            staging.Create();
        }

        // The stand-in's Table.Create writes no foreign keys and no check constraints, so a
        // partitioned table has none to copy; SwitchInPartition checks the partition's range itself.
        public void CreateStgFkeys()
        {
        }

        public void CreateStgChecks()
        {
        }

        /// <summary>
        /// Copies the partitioned table's indexes onto the staging table. SQLite clusters every table on
        /// its rowid, so each index it holds is a nonclustered one, copied only when includeNonClustered.
        /// </summary>
        public void CreateStgIndexes(bool includeNonClustered)
        {
            if (!includeNonClustered)
                return;
            database.Run(c =>
            {
                foreach (object[] index in c.Rows("SELECT name, \"unique\" FROM pragma_index_list(@p0, @p1) WHERE origin = 'c'", partitionTable, schema))
                {
                    string columns = SqlConnection.Names(c.Column<string>("SELECT name FROM pragma_index_info(@p0, @p1) ORDER BY seqno", index[0], schema));
                    c.Command(String.Format("CREATE {0}INDEX [{1}].[{2}_{3}] ON [{2}] ({4})", (long)index[1] == 1 ? "UNIQUE " : "", schema, stagingTable, index[0], columns)).ExecuteNonQuery();
                }
                return 0;
            });
        }

        /// <summary>
        /// Moves the partition's rows into the staging table, and drops that unless keepStaging.
        /// </summary>
        public void ClearPartition(bool keepStaging)
        {
            InTransaction((c, inPartition, bounds) => Move(c, inPartition, bounds, partitionTable, stagingTable, keepStaging));
        }

        /// <summary>
        /// Moves the staging table's rows into the partition, which must be empty and hold every one of
        /// them, and drops the emptied staging table unless keepStaging.
        /// </summary>
        public void SwitchInPartition(bool keepStaging)
        {
            InTransaction((c, inPartition, bounds) =>
            {
                if (c.Column<long>(String.Format("SELECT count(*) FROM [{0}].[{1}] WHERE {2}", schema, partitionTable, inPartition), bounds)[0] > 0)
                    throw new InvalidOperationException(String.Format("Partition for {0} of {1}.{2} is not empty", partitionRangeValue, schema, partitionTable));
                if (c.Column<long>(String.Format("SELECT count(*) FROM [{0}].[{1}] WHERE NOT ({2})", schema, stagingTable, inPartition), bounds)[0] > 0)
                    throw new InvalidOperationException(String.Format("Rows of {0}.{1} fall outside the partition for {2}", schema, stagingTable, partitionRangeValue));
                Move(c, inPartition, bounds, stagingTable, partitionTable, keepStaging);
            });
        }

        /// <summary>
        /// Runs work in one transaction with the condition that picks the partition's rows, whose
        /// bounds are bound to @p0 and @p1.
        /// </summary>
        private void InTransaction(Action<SqlConnection, string, object[]> work)
        {
            database.Run(c =>
            {
                c.Command("BEGIN IMMEDIATE").ExecuteNonQuery();
                object[] partitioning = c.Rows(
                    "SELECT t.column_name, " +
                    "(SELECT max(value) FROM sys.partition_range_values v WHERE v.function_name = s.function_name AND v.value < @p2), " +
                    "(SELECT min(value) FROM sys.partition_range_values v WHERE v.function_name = s.function_name AND v.value >= @p2) " +
                    "FROM sys.partitioned_tables t JOIN sys.partition_schemes s ON s.name = t.scheme_name WHERE t.schema_name = @p0 AND t.table_name = @p1",
                    schema, partitionTable, partitionRangeValue).Single();
                work(c, String.Format("[{0}] > @p0 AND [{0}] <= @p1", partitioning[0]),
                    new[] { partitioning[1] is DBNull ? Int64.MinValue : partitioning[1], partitioning[2] is DBNull ? Int64.MaxValue : partitioning[2] });
                c.Command("COMMIT").ExecuteNonQuery();
                return 0;
            });
        }

        private void Move(SqlConnection c, string inPartition, object[] bounds, string from, string to, bool keepStaging)
        {
            string columns = SqlConnection.Names(c.Column<string>("SELECT name FROM pragma_table_info(@p0, @p1)", partitionTable, schema));
            c.Command(String.Format("INSERT INTO [{0}].[{1}] ({3}) SELECT {3} FROM [{0}].[{2}] WHERE {4}; DELETE FROM [{0}].[{2}] WHERE {4}", schema, to, from, columns, inPartition), bounds).ExecuteNonQuery();
            if (!keepStaging)
                c.Command(String.Format("DROP TABLE [{0}].[{1}]", schema, stagingTable)).ExecuteNonQuery();
        }
    }
}
