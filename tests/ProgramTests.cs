/*
 * Runs the program end to end through its assembly entry point. Each test writes a configuration
 * file into a temporary folder, builds source tables there with SQLite, and then reads back the
 * mirrored tables and the PartitionStatus rows kept in Sales/Mirror.db. Run is the single path
 * into the program, and RunFailing wraps it to capture console output when errors are expected.
 * Every test gets its own folder, which is created with the instance and deleted in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using MirrorManager;
using Xunit;

// Program.Main sets the thread pool's size and reads the console, which the whole process shares.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MirrorManager.Tests
{
    /// <summary>
    /// Runs the program on a configuration and source tables made in a temporary folder that stands
    /// for the server, mirroring each table of database Sales into one named <table>Copy beside it.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts from an empty folder.
        /// </summary>
        private readonly string server = Directory.CreateTempSubdirectory("mirror").FullName;

        public ProgramTests()
        {
            // SQLite can create a missing database file but not its folder, so Sales must exist
            // before Sql opens Sales/dbo.db.
            Directory.CreateDirectory(Path.Combine(server, "Sales"));
        }

        public void Dispose()
        {
            Directory.Delete(server, true);
        }

        /// <summary>
        /// The boolean is lowercased because XML serialization accepts "true" and "false" but not
        /// the "True" that ToString gives.
        /// </summary>
        private static string Table(string name, bool autoUpdateStructure = false)
        {
            return String.Format("<Table SourceDatabase=\"Source\" SourceSchemaName=\"dbo\" SourceTableName=\"{0}\" DestDatabase=\"Destination\" DestSchemaName=\"dbo\" DestTableName=\"{0}Copy\" PartitionColumnName=\"Day\" PeriodConfiguration=\"Default\" AutoUpdateStructure=\"{1}\" />",
                name, autoUpdateStructure.ToString().ToLower());
        }

        /// <summary>
        /// Source and Destination point at the same folder and database, so each copy lands in the
        /// same dbo.db file as its source.
        /// </summary>
        private int Run(string tables, bool testMode = false, params string[] date)
        {
            // The test host holds thread pool threads of its own, so the pool is left larger than a
            // console run needs.
            string configuration = Path.Combine(server, "configuration.xml");
            File.WriteAllText(configuration, String.Format(
                "<Configuration MaxNumberOfThreads=\"32\" TestMode=\"{0}\"><Databases>" +
                "<Database Name=\"Source\" Server=\"{1}\" Database=\"Sales\" /><Database Name=\"Destination\" Server=\"{1}\" Database=\"Sales\" />" +
                "</Databases><Tables>{2}</Tables><PeriodsToRetain><PeriodToRetain Name=\"Default\" /></PeriodsToRetain></Configuration>",
                testMode.ToString().ToLower(), server, tables));
            // The string array is wrapped in an object array so that it reaches Main as its one
            // parameter; with no date given, Main receives only the configuration path.
            return (int)typeof(TableToMirror).Assembly.EntryPoint.Invoke(null, new object[] { new[] { configuration }.Concat(date).ToArray() });
        }

        /// <summary>
        /// Runs sql on a schema's file, database/schema.db, and gives each row's values joined by '|'.
        /// </summary>
        private List<string> Sql(string file, string sql)
        {
            List<string> rows = new List<string>();
            // Pooling is off so that disposing the connection releases the file, which the
            // journal-mode change and the folder deletion in Dispose both need.
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(server, file) + ";Pooling=False"))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = sql;
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        rows.Add(String.Join("|", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
                }
            }
            return rows;
        }

        private const string Orders = "CREATE TABLE Orders (Id int NOT NULL, Amount decimal(18,2)); INSERT INTO Orders VALUES (1, 10.5), (2, 20), (3, 30.25);";

        [Fact]
        public void MirrorsTwoTablesForADayReloadsItOnRerunAndDropsWhatRetentionNoLongerKeeps()
        {
            // Statements that return no rows are run through Sql only for their effect; both
            // source tables go into the dbo schema's file.
            Sql("Sales/dbo.db", Orders + "CREATE TABLE Customers (Id int, [Full Name] varchar(50)); INSERT INTO Customers VALUES (7, 'Ada'), (8, 'Grace');");
            string tables = Table("Orders") + Table("Customers");
            // The third run loads 20240301 again; the asserted counts stay at three orders per day
            // rather than six, so a rerun replaces the day instead of adding to it.
            foreach (string day in new[] { "20240301", "20240302", "20240301" })
                Assert.Equal(0, Run(tables, false, day));

            Assert.Equal(new[] { "20240301|1|10.5", "20240301|2|20", "20240301|3|30.25", "20240302|1|10.5", "20240302|2|20", "20240302|3|30.25" },
                Sql("Sales/dbo.db", "SELECT Day, Id, Amount FROM OrdersCopy ORDER BY Day, Id"));
            Assert.Equal(new[] { "20240301|7|Ada", "20240301|8|Grace", "20240302|7|Ada", "20240302|8|Grace" },
                Sql("Sales/dbo.db", "SELECT Day, Id, [Full Name] FROM CustomersCopy ORDER BY Day, Id"));
            // TableName is stored with its schema, as in dbo.OrdersCopy.
            Assert.Equal(new[] { "dbo.CustomersCopy|20240301|LOADED|1", "dbo.CustomersCopy|20240302|LOADED|1", "dbo.OrdersCopy|20240301|LOADED|1", "dbo.OrdersCopy|20240302|LOADED|1" },
                Sql("Sales/Mirror.db", "SELECT TableName, PartitionKey, Status, IsAvailable FROM PartitionStatus ORDER BY TableName, PartitionKey"));
            // Write-ahead logging can only be left once no connection of the runs holds the file.
            Assert.Equal(new[] { "delete" }, Sql("Sales/dbo.db", "PRAGMA journal_mode = DELETE"));

            // Every count of the PeriodToRetain is 1, so loading 20240303 removes 20240301.
            Assert.Equal(0, Run(Table("Orders"), false, "20240303"));
            // Only Orders is in this run's configuration, so only OrdersCopy is checked for the
            // removal.
            Assert.Equal(new[] { "20240302|3", "20240303|3" }, Sql("Sales/dbo.db", "SELECT Day, count(*) FROM OrdersCopy GROUP BY Day ORDER BY Day"));
            // A removed day keeps its PartitionStatus row, marked DELETED and no longer available.
            Assert.Equal(new[] { "20240301|DELETED|0", "20240302|LOADED|1", "20240303|LOADED|1" },
                Sql("Sales/Mirror.db", "SELECT PartitionKey, Status, IsAvailable FROM PartitionStatus WHERE TableName = 'dbo.OrdersCopy' ORDER BY PartitionKey"));
        }

        [Fact]
        public void AutoUpdateStructureAddsANewSourceColumn()
        {
            Sql("Sales/dbo.db", Orders);
            Assert.Equal(0, Run(Table("Orders", true), false, "20240301"));
            // The column is added after the first load, so the 20240301 copies have no Note and
            // show empty, while 20240302 carries the new value.
            Sql("Sales/dbo.db", "ALTER TABLE Orders ADD COLUMN Note varchar(20); UPDATE Orders SET Note = 'new' WHERE Id = 1;");

            Assert.Equal(0, Run(Table("Orders", true), false, "20240302"));

            Assert.Equal(new[] { "20240301|1|", "20240301|2|", "20240302|1|new", "20240302|2|" },
                Sql("Sales/dbo.db", "SELECT Day, Id, Note FROM OrdersCopy WHERE Id < 3 ORDER BY Day, Id"));
        }

        [Fact]
        public void TestModeCopiesAThousandRowsAtMost()
        {
            // A recursive query inserts Ids 1 to 1500, so the 1000-row limit in test mode has more
            // rows to cut.
            Sql("Sales/dbo.db", "CREATE TABLE Orders (Id int); WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 1500) INSERT INTO Orders SELECT i FROM n;");

            Assert.Equal(0, Run(Table("Orders"), true, "20240301"));

            Assert.Equal(new[] { "1000" }, Sql("Sales/dbo.db", "SELECT count(*) FROM OrdersCopy"));
        }

        /// <summary>
        /// Runs tables with ENTER typed at the prompt, and gives the exit code and what was printed.
        /// </summary>
        private Tuple<int, string> RunFailing(string tables)
        {
            // The console is process-wide, so the original reader and writer are saved and
            // restored in finally even when Run throws.
            TextReader input = Console.In;
            TextWriter output = Console.Out;
            StringWriter printed = new StringWriter();
            // A single newline answers the prompt, so the program doesn't wait forever for input.
            Console.SetIn(new StringReader(Environment.NewLine));
            // The synchronized wrapper serializes writes to the StringWriter in case they come
            // from more than one thread.
            Console.SetOut(TextWriter.Synchronized(printed));
            try
            {
                return Tuple.Create(Run(tables, false, "20240301"), printed.ToString());
            }
            finally
            {
                Console.SetIn(input);
                Console.SetOut(output);
            }
        }

        [Fact]
        public void AMissingSourceTableIsReportedWhileTheOtherTableLoads()
        {
            Sql("Sales/dbo.db", Orders);

            // Missing is listed first, yet Orders still gets all three rows while the exit code
            // reports the failure.
            Tuple<int, string> run = RunFailing(Table("Missing") + Table("Orders"));

            Assert.Equal(1, run.Item1);
            Assert.Contains("No table with name Missing exists in database Sales", run.Item2);
            Assert.Equal(new[] { "3" }, Sql("Sales/dbo.db", "SELECT count(*) FROM OrdersCopy"));
        }

        [Fact]
        public void UserDefinedAndXmlColumnsAreRefused()
        {
            // SQLite accepts any type name, so the columns are declared as xml and as PostalCode
            // for the program to refuse.
            Sql("Sales/dbo.db", "CREATE TABLE Documents (Id int, Body xml); CREATE TABLE Codes (Id int, Code PostalCode);");

            Tuple<int, string> run = RunFailing(Table("Documents") + Table("Codes"));

            Assert.Equal(1, run.Item1);
            Assert.Contains("Current release does not handle XML data types", run.Item2);
            Assert.Contains("Current release does not handle user defined data types", run.Item2);
        }

        [Fact]
        public void WithNoDateGivenTodayIsLoaded()
        {
            Sql("Sales/dbo.db", Orders);

            // No date argument is passed, so the expected partition key is built from DateTime.Now
            // in the same yyyyMMdd form.
            Assert.Equal(0, Run(Table("Orders")));

            Assert.Equal(new[] { DateTime.Now.ToString("yyyyMMdd") + "|3" }, Sql("Sales/dbo.db", "SELECT Day, count(*) FROM OrdersCopy GROUP BY Day"));
        }
    }
}
