/*
 * Checks two configuration behaviours without any database: an XML save-and-load round trip
 * through ObjectXMLSerializer, and which partition dates PeriodsToRetain.DatesToRemove picks for
 * deletion.
 */
using System;
using System.IO;
using System.Linq;
using MirrorManager;
using Xunit;

namespace MirrorManager.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void SavedConfigurationLoadsBack()
        {
            Configuration saved = new Configuration { MaxNumberOfThreads = 3, TestMode = true };
            // One entry goes into each of the Databases, Tables and Periods lists so the round
            // trip covers all three, and Single() in the assertion also checks that loading adds
            // no extra entries.
            saved.Databases.Add(new Configuration.DatabaseConfiguration { Name = "Source", Server = "server", Database = "Sales", IntegratedSecurity = false, Login = "reader" });
            saved.Tables.Add(new Configuration.Table { SourceDatabase = "Source", SourceTableName = "Orders", DestDatabase = "Source", DestTableName = "OrdersMirror", PartitionColumnName = "Day", PeriodConfiguration = "Week", AutoUpdateStructure = true });
            saved.Periods.Add(new Configuration.PeriodToRetain { Name = "Week", NumberOfDays = 7 });
            string file = Path.GetTempFileName();

            ObjectXMLSerializer<Configuration>.Save(file, saved);
            Configuration loaded = ObjectXMLSerializer<Configuration>.Load(file);
            File.Delete(file);

            // NumberOfMonths is never set on the saved period, yet the loaded period is expected
            // to give 1.
            Assert.Equal(new object[] { 3, true, "Sales", false, "reader", "OrdersMirror", "Day", true, 7, 1 }, new object[] {
                loaded.MaxNumberOfThreads, loaded.TestMode, loaded.Databases.Single().Database, loaded.Databases[0].IntegratedSecurity, loaded.Databases[0].Login,
                loaded.Tables.Single().DestTableName, loaded.Tables[0].PartitionColumnName, loaded.Tables[0].AutoUpdateStructure,
                loaded.Periods.Single().NumberOfDays, loaded.Periods[0].NumberOfMonths });
        }

        [Fact]
        public void RetentionKeepsTheNewestDaysAndTheNewestDateOfEachLatestPeriod()
        {
            // Quarters and semesters at a count of 1 select only 20240303, which the two newest
            // days already keep. December 2023 is the third newest month, so 20231215 is removed,
            // and the result is sorted because its order isn't asserted.
            PeriodsToRetain periods = new PeriodsToRetain { NumberOfDays = 2, NumberOfMonths = 2, NumberOfQuarters = 1, NumberOfSemesters = 1, NumberOfYears = 2 };

            // Kept: the two newest days, January's last date as the second newest month, and the
            // last date of 2023 as the second newest year.
            Assert.Equal(new[] { 20231215, 20240115, 20240301 },
                periods.DatesToRemove(new[] { 20231215, 20231231, 20240115, 20240131, 20240301, 20240302, 20240303 }).OrderBy(d => d));
        }
    }
}
