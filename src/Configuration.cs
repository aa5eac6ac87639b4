/*
 * Describes the XML layout of the mirroring settings and turns it into runtime objects. The lists
 * of database entries, table entries and named retention periods are joined by name into
 * TableToMirror instances. DatabaseConnections maps each database entry to a DatabaseConnection
 * keyed by its Name. TablesToMirror uses that map, plus a lookup in Periods, to resolve each
 * Table's SourceDatabase, DestDatabase and PeriodConfiguration references. Both members rebuild
 * their results on every call, so edits to the lists are seen at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Xml.Serialization;

namespace MirrorManager
{
    /// <summary>
    /// The root element carries MaxNumberOfThreads and TestMode as attributes, and each list as a
    /// wrapper element holding its items.
    /// </summary>
    [XmlRoot("Configuration")]
    public class Configuration
    {
        [XmlArray("Databases")]
        [XmlArrayItem("Database", typeof(DatabaseConfiguration))]
        public List<DatabaseConfiguration> Databases;

        /// <summary>
        /// Stays 2 when the attribute is absent from the XML.
        /// </summary>
        [XmlAttribute(DataType = "int")]
        public Int32 MaxNumberOfThreads = 2;

        [XmlAttribute(DataType = "boolean")]
        public Boolean TestMode = false;

        [XmlArray("Tables")]
        [XmlArrayItem("Table", typeof(Table))]
        public List<Table> Tables;

        [XmlArray("PeriodsToRetain")]
        [XmlArrayItem("PeriodToRetain", typeof(PeriodToRetain))]
        public List<PeriodToRetain> Periods;

        /// <summary>
        /// XmlSerializer leaves a field untouched when its element is absent, so these empty lists
        /// keep the loops below from meeting null when a section is missing.
        /// </summary>
        public Configuration()
        {
            this.Databases = new List<DatabaseConfiguration>();
            this.Tables = new List<Table>();
            this.Periods = new List<PeriodToRetain>();
        }

        /// <summary>
        /// Copies each database entry field by field into a new DatabaseConnection keyed by Name. A
        /// repeated Name makes Dictionary.Add throw ArgumentException, so names must be unique; the
        /// default comparer treats names that differ only in case as different keys.
        /// </summary>
        public Dictionary<String, DatabaseConnection> DatabaseConnections()
        {
            Dictionary<String, DatabaseConnection> result =
                new Dictionary<string, DatabaseConnection>();
            DatabaseConnection databaseConnection;

            foreach (DatabaseConfiguration databaseConfiguration in this.Databases)
            {
                databaseConnection = new DatabaseConnection();
                databaseConnection.Name = databaseConfiguration.Name;
                databaseConnection.DatabaseName = databaseConfiguration.Database;
                databaseConnection.ServerName = databaseConfiguration.Server;
                databaseConnection.UseIntegratedSecurity = databaseConfiguration.IntegratedSecurity;
                databaseConnection.UserName = databaseConfiguration.Login;
                databaseConnection.Password = databaseConfiguration.Password;

                result.Add(databaseConnection.Name, databaseConnection);
            }
            return result;
        }

        /// <summary>
        /// Rebuilt on every read, so each access returns new TableToMirror objects and a new
        /// connection map.
        /// </summary>
        public List<TableToMirror> TablesToMirror
        {
            get
            {
                List<TableToMirror> result = new List<TableToMirror>();
                Dictionary<String, DatabaseConnection> databaseConnections;
                TableToMirror tableToMirror;
                DatabaseConnection sourceDatabaseConnection;
                DatabaseConnection destinationDatabaseConnection;
                Configuration.PeriodToRetain periodToRetain;

                databaseConnections = this.DatabaseConnections();

                foreach (Table configTable in this.Tables)
                {
                    tableToMirror = new TableToMirror();
                    // The indexer throws KeyNotFoundException when a Table names a database not
                    // declared under Databases, which fails the whole property rather than
                    // skipping that table.
                    sourceDatabaseConnection = databaseConnections[configTable.SourceDatabase];
                    destinationDatabaseConnection = databaseConnections[configTable.DestDatabase];

                    // Single requires exactly one period whose Name equals PeriodConfiguration;
                    // none or several matches throw InvalidOperationException. A Table with an
                    // empty PeriodConfiguration only matches a period whose Name is also empty.
                    periodToRetain = (from P
                                      in this.Periods
                                      where P.Name == configTable.PeriodConfiguration
                                      select P).Single();

                    tableToMirror.SourceDatabaseConnection = sourceDatabaseConnection;
                    tableToMirror.SourceSchemaName = configTable.SourceSchemaName;
                    tableToMirror.SourceTableName = configTable.SourceTableName;
                    tableToMirror.DestinationDatabaseConnection = destinationDatabaseConnection;
                    tableToMirror.DestinationSchemaName = configTable.DestSchemaName;
                    tableToMirror.DestinationTableName = configTable.DestTableName;
                    tableToMirror.PartitionColumnName = configTable.PartitionColumnName;
                    tableToMirror.AutoUpdateStructure = configTable.AutoUpdateStructure;

                    // TestMode is one switch for the whole configuration, copied onto every table.
                    tableToMirror.TestMode = this.TestMode;

                    // Each table gets its own PeriodsToRetain instance holding copies of the
                    // counts.
                    tableToMirror.PeriodsToRetain = new PeriodsToRetain();
                    tableToMirror.PeriodsToRetain.NumberOfDays = periodToRetain.NumberOfDays;
                    tableToMirror.PeriodsToRetain.NumberOfMonths = periodToRetain.NumberOfMonths;
                    tableToMirror.PeriodsToRetain.NumberOfQuarters = periodToRetain.NumberOfQuarters;
                    tableToMirror.PeriodsToRetain.NumberOfSemesters = periodToRetain.NumberOfSemesters;
                    tableToMirror.PeriodsToRetain.NumberOfYears = periodToRetain.NumberOfYears;

                    result.Add(tableToMirror);
                }

                return result;
            }
        }

        /// <summary>
        /// Name is the key that Table.SourceDatabase and Table.DestDatabase refer to.
        /// IntegratedSecurity is true when the attribute is missing.
        /// </summary>
        public class DatabaseConfiguration
        {
            [XmlAttribute(DataType = "string")]
            public String Name = "";
            [XmlAttribute(DataType = "string")]
            public String Server = "";
            [XmlAttribute(DataType = "string")]
            public String Database = "";
            [XmlAttribute(DataType = "string")]
            public String Login = "";
            [XmlAttribute(DataType = "string")]
            public String Password = "";
            [XmlAttribute(DataType = "boolean")]
            public Boolean IntegratedSecurity = true;

            /// <summary>
            /// XmlSerializer needs a public parameterless constructor to create instances while
            /// reading.
            /// </summary>
            public DatabaseConfiguration()
            {
            }
        }

        /// <summary>
        /// SourceDatabase and DestDatabase must match a database Name, and PeriodConfiguration must
        /// match a PeriodToRetain Name. DestSchemaName falls back to dbo when absent.
        /// </summary>
        [XmlRoot("Table")]
        public class Table
        {
            [XmlAttribute(DataType = "string")]
            public String SourceDatabase = "";
            [XmlAttribute(DataType = "string")]
            public String SourceSchemaName = "";
            [XmlAttribute(DataType = "string")]
            public String SourceTableName = "";
            [XmlAttribute(DataType = "string")]
            public String DestDatabase = "";
            [XmlAttribute(DataType = "string")]
            public String DestSchemaName = "dbo";
            [XmlAttribute(DataType = "string")]
            public String DestTableName = "";
            [XmlAttribute(DataType = "string")]
            public String PartitionColumnName = "";
            [XmlAttribute(DataType = "string")]
            public String PeriodConfiguration = "";
            [XmlAttribute(DataType = "boolean")]
            public Boolean AutoUpdateStructure = false;

            public Table()
            {
            }
        }

        /// <summary>
        /// Each count is 1 when its attribute is missing, so an omitted count still keeps the
        /// latest date of the most recent period of that kind.
        /// </summary>
        [XmlRoot("PeriodToRetain")]
        public class PeriodToRetain
        {
            [XmlAttribute(DataType = "string")]
            public String Name = "";
            [XmlAttribute(DataType = "int")]
            public Int32 NumberOfYears = 1;
            [XmlAttribute(DataType = "int")]
            public Int32 NumberOfSemesters = 1;
            [XmlAttribute(DataType = "int")]
            public Int32 NumberOfQuarters = 1;
            [XmlAttribute(DataType = "int")]
            public Int32 NumberOfMonths = 1;
            [XmlAttribute(DataType = "int")]
            public Int32 NumberOfDays = 1;

            public PeriodToRetain()
            {
            }
        }
    }
}
