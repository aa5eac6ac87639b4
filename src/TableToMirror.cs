/*
 * Copies one source table into a partitioned table in another database, loading one int partition
 * value per run through a stage table. ConnectSource looks up the source table and must run before
 * ConnectDestination, because VerifyDestinationTable reads the source columns. ConnectDestination
 * creates or reuses the destination partition function, scheme and table, and the status table.
 * LoadDestinationTable then clears and re-creates the partition for DateToLoad, streams the source
 * rows into a stage table with SqlBulkCopy, switches that stage table in, and records the result
 * through the destination's DatabaseLogger. Schema work runs while holding a lock on the
 * destination DatabaseConnection object, so instances that share that object do it one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using PartitionManagement;

using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;


namespace MirrorManager
{
    public class TableToMirror
    {
        public DatabaseConnection SourceDatabaseConnection
        {
            get { return sourceDatabaseConnection; }
            set { sourceDatabaseConnection = value; }
        }

        public DatabaseConnection DestinationDatabaseConnection
        {
            get { return destinationDatabaseConnection; }
            set { destinationDatabaseConnection = value; }
        }


        public bool TestMode
        {
            get { return testMode; }
            set { testMode = value; }
        }

        public bool AutoUpdateStructure
        {
            get { return autoUpdateStructure; }
            set { autoUpdateStructure = value; }
        }

        public string PartitionColumnName
        {
            get { return partitionColumnName; }
            set { partitionColumnName = value; }
        }

        public string DestinationSchemaName
        {
            get { return destinationSchemaName; }
            set { destinationSchemaName = value; }
        }

        public string DestinationTableName
        {
            get { return destinationTableName; }
            set { destinationTableName = value; }
        }

        public string SourceSchemaName
        {
            get { return sourceSchemaName; }
            set { sourceSchemaName = value; }
        }

        public string SourceTableName
        {
            get { return sourceTableName; }
            set { sourceTableName = value; }
        }

        public int DateToLoad
        {
            get { return dateToLoad; }
            set { dateToLoad = value; }
        }

        public PeriodsToRetain PeriodsToRetain
        {
            get { return periodsToRetain; }
            set { periodsToRetain = value; }
        }

        /// <summary>
        /// Partition value used by LoadDestinationTable. It serves as a partition boundary, as the
        /// constant value of the partition column, and as part of stage table names.
        /// </summary>
        private int dateToLoad;
        /// <summary>
        /// Decides which existing boundaries PreparePartitionScheme removes, so it must be set
        /// before loading.
        /// </summary>
        private PeriodsToRetain periodsToRetain;

        private DatabaseConnection sourceDatabaseConnection;
        private DatabaseConnection destinationDatabaseConnection;

        private string sourceSchemaName;
        private string sourceTableName;
        private string destinationSchemaName;
        private string destinationTableName;
        private string partitionColumnName;

        private bool autoUpdateStructure;

        /// <summary>
        /// SMO objects filled in by ConnectSource and ConnectDestination and used by every later
        /// step. They stay null until those methods run.
        /// </summary>
        private Table sourceTable;
        private Table destinationTable;
        private PartitionFunction destinationPartitionFunction;
        private PartitionScheme destinationPartitionScheme;

        private bool testMode;

        /// <summary>
        /// Looks up the source table by SourceTableName and SourceSchemaName and keeps it in
        /// sourceTable. Throws ApplicationException when the name is empty or no such table exists,
        /// and assigns sourceTable only on success.
        /// </summary>
        public void ConnectSource()
        {
            lock (destinationDatabaseConnection)
            {

                if (!String.IsNullOrEmpty(sourceTableName))
                {
                    if (sourceDatabaseConnection.Database.Tables.Contains(sourceTableName, this.SourceSchemaName))
                    {
                        sourceTable = sourceDatabaseConnection.Database.Tables[sourceTableName, this.SourceSchemaName];
                    }
                    else
                        throw new ApplicationException(String.Format("No table with name {0} exists in database {1}", sourceTableName, sourceDatabaseConnection.Database.Name));
                }
                else
                    throw new ApplicationException("No source table name provided");

            }
        }

        /// <summary>
        /// Runs the destination checks in the order they depend on each other. Partitioning comes
        /// first because a new destination table is created on the scheme it sets, then the table
        /// itself, then the status table that DeletePartition and LoadDestinationTable write to.
        /// </summary>
        public void ConnectDestination()
        {
            lock (destinationDatabaseConnection)
            {

                if (!String.IsNullOrEmpty(DestinationTableName))
                {
                    VerifyDestinationPartitioning();
                    VerifyDestinationTable();
                    destinationDatabaseConnection.Logger.VerifyMetadata();
                }
                else
                    throw new ApplicationException("No Destination table name provided");


            }
        }

        /// <summary>
        /// Copies column settings from the source column onto the destination column and reports
        /// whether an existing column changed. For an existing column each property is compared and
        /// copied only when it differs, so the result is true only if something was out of step.
        /// Nullable is forced on and RowGuidCol off without counting as a change. For a new column
        /// everything is copied and the result is always false, so callers track new columns
        /// themselves.
        /// </summary>
        private bool MirrorColumnInformation(Column sourceCol, Column destCol, bool isNew)
        {
            bool isChanged = false;

            if (!isNew)
            {
                if (destCol.Collation != sourceCol.Collation)
                {
                    destCol.Collation = sourceCol.Collation;
                    isChanged = true;
                }

                if (destCol.Computed != sourceCol.Computed)
                {
                    destCol.Computed = sourceCol.Computed;
                    isChanged = true;
                }

                if (destCol.ComputedText != sourceCol.ComputedText)
                {
                    destCol.ComputedText = sourceCol.ComputedText;
                    isChanged = true;
                }

                if (destCol.IsPersisted != sourceCol.IsPersisted)
                {
                    destCol.IsPersisted = sourceCol.IsPersisted;
                    isChanged = true;
                }

                if (destCol.DefaultSchema != sourceCol.DefaultSchema)
                {
                    destCol.DefaultSchema = sourceCol.DefaultSchema;
                    isChanged = true;
                }
                // Set on every call, so a destination column always allows nulls and is never the
                // row GUID column, whatever the source column says.
                destCol.Nullable = true;
                destCol.RowGuidCol = false;


                // FileStream, sparse and column-set settings are compared only when both servers
                // report major version 10 or later. Otherwise the existing destination values are
                // left as they are.
                if (destinationDatabaseConnection.Server.VersionMajor >= 10 && sourceDatabaseConnection.Server.VersionMajor >= 10)
                {
                    if (destCol.IsFileStream != sourceCol.IsFileStream)
                    {
                        destCol.IsFileStream = sourceCol.IsFileStream;
                        isChanged = true;
                    }
                    if (destCol.IsSparse != sourceCol.IsSparse)
                    {
                        destCol.IsSparse = sourceCol.IsSparse;
                        isChanged = true;
                    }
                    if (destCol.IsColumnSet != sourceCol.IsColumnSet)
                    {
                        destCol.IsColumnSet = sourceCol.IsColumnSet;
                        isChanged = true;
                    }
                }

            }
            else
            {
                destCol.Collation = sourceCol.Collation;
                destCol.Computed = sourceCol.Computed;
                destCol.ComputedText = sourceCol.ComputedText;
                destCol.IsPersisted = sourceCol.IsPersisted;
                destCol.DefaultSchema = sourceCol.DefaultSchema;
                destCol.Nullable = true;
                destCol.RowGuidCol = false;

                // For a new column on a destination of version 10 or later, these settings follow
                // the source when it is also 10 or later and are turned off when it is older. On
                // an older destination they are not touched.
                if (destinationDatabaseConnection.Server.VersionMajor >= 10)
                {

                    if (sourceDatabaseConnection.Server.VersionMajor >= 10)
                    {
                        destCol.IsFileStream = sourceCol.IsFileStream;
                        destCol.IsSparse = sourceCol.IsSparse;
                        destCol.IsColumnSet = sourceCol.IsColumnSet;
                    }
                    else
                    {
                        destCol.IsFileStream = false;
                        destCol.IsSparse = false;
                        destCol.IsColumnSet = false;
                    }

                }
            }

            return isChanged;
        }

        /// <summary>
        /// Names the function {schema}_{table}_PF and the scheme {schema}_{table}_PS (dbo and Sales
        /// give dbo_Sales_PF), and reuses them when they already exist. A new function is RANGE
        /// LEFT on int with no boundaries yet, so it starts with one partition, and
        /// PreparePartitionScheme adds boundaries later. Under RANGE LEFT each boundary belongs to
        /// the partition on its left: with boundaries 4 and 5, value 5 lands in the partition
        /// holding values above 4 up to 5.
        /// </summary>
        private void VerifyDestinationPartitioning()
        {
            string partitionFunctionName = String.Format("{0}_{1}_PF", destinationSchemaName, destinationTableName);
            string partitionSchemeName = String.Format("{0}_{1}_PS", destinationSchemaName, destinationTableName);

            if (destinationDatabaseConnection.Database.PartitionFunctions.Contains(partitionFunctionName))
            {
                destinationPartitionFunction = destinationDatabaseConnection.Database.PartitionFunctions[partitionFunctionName];
            }
            else
            {
                destinationPartitionFunction = new PartitionFunction(destinationDatabaseConnection.Database, partitionFunctionName);
                destinationPartitionFunction.RangeType = RangeType.Left;
                destinationPartitionFunction.PartitionFunctionParameters.Add(new PartitionFunctionParameter(destinationPartitionFunction, DataType.Int));
                destinationPartitionFunction.Create();
            }

            if (destinationDatabaseConnection.Database.PartitionSchemes.Contains(partitionSchemeName))
            {
                destinationPartitionScheme = destinationDatabaseConnection.Database.PartitionSchemes[partitionSchemeName];
            }
            else
            {
                destinationPartitionScheme = new PartitionScheme(destinationDatabaseConnection.Database, partitionSchemeName);
                destinationPartitionScheme.PartitionFunction = destinationPartitionFunction.Name;
                // The new scheme maps its partition to the default filegroup. Partitions added
                // later get the same filegroup through NextUsedFileGroup in
                // PreparePartitionScheme.
                destinationPartitionScheme.FileGroups.Add(destinationDatabaseConnection.Database.DefaultFileGroup);
                destinationPartitionScheme.Create();
            }
        }

        public void VerifyDestinationTable()
        {
            // Refreshing reloads the schema list from the server, so a schema created since the
            // list was last read is found and not created a second time.
            destinationDatabaseConnection.Database.Schemas.Refresh();
            if (!destinationDatabaseConnection.Database.Schemas.Contains(destinationSchemaName))
            {
                Schema destinationSchema = new Schema(destinationDatabaseConnection.Database, destinationSchemaName);
                destinationSchema.Create();
            }

            if (destinationDatabaseConnection.Database.Tables.Contains(destinationTableName, destinationSchemaName))
            {
                destinationTable = destinationDatabaseConnection.Database.Tables[destinationTableName, destinationSchemaName];

                // With AutoUpdateStructure off, an existing table is used as it is. With it on,
                // each source column is matched by name: existing columns are updated in place,
                // missing ones are added, and columns only the destination has are kept. A single
                // Alter at the end sends all changes, and none is sent when nothing differed.
                if (autoUpdateStructure)
                {
                    bool structureChanged = false;

                    foreach (Column sourceCol in sourceTable.Columns)
                    {
                        if (destinationTable.Columns.Contains(sourceCol.Name))
                        {
                            Column destCol = destinationTable.Columns[sourceCol.Name];
                            // Called first, so every existing column's differences are copied.
                            structureChanged = MirrorColumnInformation(sourceCol, destCol, false) || structureChanged;
                        }
                        else
                        {
                            Column destCol = new Column(destinationTable, sourceCol.Name, sourceCol.DataType);
                            MirrorColumnInformation(sourceCol, destCol, true);
                            destinationTable.Columns.Add(destCol);
                            structureChanged = true;
                        }
                    }

                    if (structureChanged)
                    {
                        destinationTable.Alter();
                    }
                }

            }
            else
            {
                destinationTable = new Table(destinationDatabaseConnection.Database, destinationTableName, destinationSchemaName);

                // The partition column is added first as a non-null int, because the table is
                // partitioned on it and every loaded row takes its value from the reader's
                // constant.
                Column partitionColumn = new Column(destinationTable, PartitionColumnName, DataType.Int);
                partitionColumn.Nullable = false;
                destinationTable.Columns.Add(partitionColumn);

                foreach (Column sourceCol in sourceTable.Columns)
                {
                    // A column of a user-defined type, or XML with a Content constraint, throws
                    // here before the new table is created.
                    if (sourceCol.DataType.SqlDataType == SqlDataType.UserDefinedDataType)
                        throw new Exception("Current release does not handle user defined data types");

                    if (sourceCol.DataType.XmlDocumentConstraint == XmlDocumentConstraint.Content)
                        throw new Exception("Current release does not handle XML data types");

                    Column destCol = new Column(destinationTable, sourceCol.Name, sourceCol.DataType);
                    MirrorColumnInformation(sourceCol, destCol, true);
                    destinationTable.Columns.Add(destCol);
                }

                destinationTable.AnsiNullsStatus = sourceTable.AnsiNullsStatus;
                destinationTable.QuotedIdentifierStatus = sourceTable.QuotedIdentifierStatus;

                // Uses the scheme set by VerifyDestinationPartitioning, which ConnectDestination
                // runs first, with the partition column as the scheme parameter.
                destinationTable.PartitionScheme = destinationPartitionScheme.Name;
                destinationTable.PartitionSchemeParameters.Add(new PartitionSchemeParameter(destinationTable, PartitionColumnName));

                destinationTable.Create();
            }
        }

        /// <summary>
        /// Makes partitionValue a fresh, empty boundary of the destination function. Each boundary
        /// that PeriodsToRetain picks, plus partitionValue when it is already a boundary, is
        /// emptied through DeletePartition and merged away. Then, if partitionValue is not a
        /// boundary, the default filegroup is made next used and the range is split at that value.
        /// Example: boundaries 3, 4 and 5, retention dropping 3, and partitionValue 5 remove 3 and
        /// 5 and leave 4, then the split gives 4 and 5 with the partition for 5 empty.
        /// </summary>
        public void PreparePartitionScheme(Int32 partitionValue)
        {
            lock (destinationDatabaseConnection)
            {
                // Boundary values are cast to Int32 to match the function's int parameter.
                Int32[] partitionValues = destinationPartitionFunction.RangeValues.Select(day => (Int32)day).ToArray();
                List<int> datesToRemove = periodsToRetain.DatesToRemove(partitionValues);

                // An existing partition for this value is deleted as well, so a reload replaces
                // its rows instead of adding to them.
                if (partitionValues.Contains(partitionValue))
                {
                    if (!datesToRemove.Contains(partitionValue))
                    {
                        datesToRemove.Add(partitionValue);
                    }
                }

                if (datesToRemove.Count > 0)
                {
                    foreach (Int32 d in datesToRemove)
                    {
                        // Each partition is emptied before its boundary is merged, so its rows are
                        // not folded into the neighbouring partition.
                        DeletePartition(d);
                        destinationPartitionFunction.MergeRangePartition(d);
                        destinationPartitionFunction.Alter();
                    }
                }

                // Reloads the boundaries after the merges so the check below sees the current
                // list.
                destinationPartitionFunction.Refresh();

                partitionValues = destinationPartitionFunction.RangeValues.Select(day => (Int32)day).ToArray();

                if (!partitionValues.Contains(partitionValue))
                {
                    // A split needs a next-used filegroup on the scheme, so that is set and
                    // altered before SplitRangePartition.
                    destinationPartitionScheme.NextUsedFileGroup = destinationDatabaseConnection.Database.DefaultFileGroup;
                    destinationPartitionScheme.Alter();
                    destinationPartitionFunction.SplitRangePartition(partitionValue);
                    destinationPartitionFunction.Alter();
                }

            }
        }


        /// <summary>
        /// Empties the destination partition for date and records it as DELETED and unavailable. A
        /// stage table named table_date left from an earlier run is dropped first, so the
        /// PartitionManager steps start from a new one. Those steps run in the order shown on their
        /// own connection, which is disconnected even when a step throws.
        /// </summary>
        private void DeletePartition(Int32 date)
        {
            string stageTableName = destinationTableName + "_" + date.ToString();

            if (destinationDatabaseConnection.Database.Tables.Contains(stageTableName, destinationSchemaName))
            {
                destinationDatabaseConnection.Database.Tables[stageTableName, destinationSchemaName].Drop();
            }

            ServerConnection targetConnection = DestinationDatabaseConnection.GetConnection();
            targetConnection.Connect();
            try
            {
                PartitionManager partManager = new PartitionManager(targetConnection, destinationDatabaseConnection.Database.Name, destinationSchemaName, destinationTableName, stageTableName, date.ToString());
                partManager.CreateStgTable();
                partManager.CreateStgFkeys();
                partManager.CreateStgChecks();
                partManager.CreateStgIndexes(false);
                partManager.ClearPartition(false);
            }
            finally
            {
                targetConnection.Disconnect();
            }

            // The status row is keyed by date, the day whose partition was emptied.
            destinationDatabaseConnection.Logger.UpdateStatus(String.Format("{0}.{1}", destinationSchemaName, destinationTableName), date, "DELETED", false);
        }

        /// <summary>
        /// Moves the filled stage table for date into the destination partition. It reuses the
        /// stage table named table_date that CreatePartition made and the bulk copy filled, so it
        /// does not create one. The index step runs with true here and with false in
        /// DeletePartition.
        /// </summary>
        private void SwitchInPartition(Int32 date)
        {
            string stageTableName = destinationTableName + "_" + date.ToString();

            ServerConnection targetConnection = DestinationDatabaseConnection.GetConnection();
            targetConnection.Connect();
            try
            {
                PartitionManager partManager = new PartitionManager(targetConnection, destinationDatabaseConnection.Database.Name, destinationSchemaName, destinationTableName, stageTableName, date.ToString());
                partManager.CreateStgFkeys();
                partManager.CreateStgChecks();
                partManager.CreateStgIndexes(true);
                partManager.SwitchInPartition(true);
            }
            finally
            {
                targetConnection.Disconnect();
            }
        }

        /// <summary>
        /// Creates only the empty stage table for date and returns its name (Sales and 7 give
        /// Sales_7), the same name that DeletePartition and SwitchInPartition build.
        /// </summary>
        private string CreatePartition(Int32 date)
        {
            string stageTableName = destinationTableName + "_" + date.ToString();

            ServerConnection targetConnection = DestinationDatabaseConnection.GetConnection();
            targetConnection.Connect();
            try
            {
                PartitionManager partManager = new PartitionManager(targetConnection, destinationDatabaseConnection.Database.Name, destinationSchemaName, destinationTableName, stageTableName, date.ToString());
                partManager.CreateStgTable();
            }
            finally
            {
                targetConnection.Disconnect();
            }

            return stageTableName;
        }

        /// <summary>
        /// Returns a reader on a connection that is opened here and closed with the reader. TestMode
        /// limits the read to 1000 rows.
        /// </summary>
        public IDataReader GetReaderForSource(Int32 partitionValue, string[] columnsToMirror)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("SELECT ");
            if (testMode)
                sb.AppendLine("TOP 1000");
            // Every row gets partitionValue as a literal under the partition column's name, for
            // example 7 AS PartKey, which fills the destination's partition column.
            sb.AppendLine(String.Format("{0} AS {1}", partitionValue, PartitionColumnName));
            foreach (string c in columnsToMirror)
            {
                // Brackets let names that are reserved words or hold spaces be selected.
                sb.AppendLine(" , [" + c.Replace("]", "]]") + "]");
            }

            // Reads every source row. The TOP 1000 added in TestMode has no ORDER BY, so the
            // server chooses which rows come back.
            sb.AppendLine(String.Format("FROM {0}.{1}", sourceTable.Schema, sourceTable.Name));

            SqlCommand command = new SqlCommand(sb.ToString());
            SqlConnection liveConnection = new SqlConnection();
            liveConnection.ConnectionString = sourceDatabaseConnection.connectionString();
            command.Connection = liveConnection;
            liveConnection.Open();

            return command.ExecuteReader(CommandBehavior.CloseConnection);
        }

        /// <summary>
        /// Creates the stage table for DateToLoad as a side effect, not for a value passed in, and
        /// points the bulk copy at that table in the destination schema. TableLock takes a table
        /// lock for the copy, and a BulkCopyTimeout of 0 removes the time limit.
        /// </summary>
        public SqlBulkCopy GetWriterForDestination(string[] columnsToMirror)
        {
            SqlBulkCopy writer = new SqlBulkCopy(destinationDatabaseConnection.connectionString(), SqlBulkCopyOptions.TableLock);

            string stageTableName = CreatePartition(dateToLoad);

            writer.DestinationTableName = String.Format("{0}.{1}", destinationSchemaName, stageTableName);


            writer.BulkCopyTimeout = 0;

            // Mappings are by name: the partition column plus each mirrored column, matching the
            // names the source reader selects. The partition column therefore receives the
            // literal, and every other column receives its own data.
            writer.ColumnMappings.Add(PartitionColumnName, PartitionColumnName);
            foreach (string c in columnsToMirror)
            {
                writer.ColumnMappings.Add(c, c);
            }

            return writer;
        }


        /// <summary>
        /// Loads DateToLoad from start to finish. Under the destination lock it picks the columns,
        /// prepares the partition, and opens the reader and the stage-table writer. The bulk copy
        /// then runs outside the lock, so other instances sharing the destination can do their own
        /// setup meanwhile. Reader and writer are closed even when the copy fails, but switch-in
        /// and the LOADED status follow only a successful copy.
        /// </summary>
        public void LoadDestinationTable()
        {
            string[] columnNames;
            IDataReader reader;
            SqlBulkCopy writer;
            lock (destinationDatabaseConnection)
            {
                // Mirrors only destination columns that also exist in the source, skipping
                // computed columns that are not persisted. Destination-only columns are left out,
                // including the partition column when the source has no column of that name.
                columnNames = destinationTable.Columns.Cast<Column>().Where(c => sourceTable.Columns.Contains(c.Name) && !(c.Computed && !c.IsPersisted)).Select(c => c.Name).ToArray();
                PreparePartitionScheme(dateToLoad);

                reader = GetReaderForSource(dateToLoad, columnNames);
                writer = GetWriterForDestination(columnNames);
            }

            try
            {
                writer.WriteToServer(reader);
            }
            finally
            {
                reader.Close();
                writer.Close();
            }

            SwitchInPartition(dateToLoad);
            // IsAvailable true marks the partition as loaded. If DeletePartition ran for this
            // value, it had left the row DELETED and unavailable until this point.
            destinationDatabaseConnection.Logger.UpdateStatus(String.Format("{0}.{1}", destinationSchemaName, destinationTableName), dateToLoad, "LOADED", true);
        }
    }
}
