/*
 * Writes registry keys through StandIn.SetValues, runs the program with RunTables, and checks the
 * DataSet tables that the registry collectors build. Each test makes its own StandIn inside a
 * using block, so keys written in one test never reach another. Keys are given as lower-case
 * relative paths. SetValues takes name/value pairs after the key, and a key with no pairs still
 * exists as an empty subkey.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace FenroDor.Tests
{
    /// <summary>
    /// The collectors that read the registry, on a stand-in registry the test writes; install
    /// dates come through RegQuery and the advapi32 stand-in.
    /// </summary>
    public class RegistryJobsTests
    {
        /// <summary>
        /// Single throws when no row matches or when more than one does, so every lookup also
        /// asserts that the value is unique in that column.
        /// </summary>
        private static DataRow Row(DataTable table, string column, string value)
        {
            return table.Rows.Cast<DataRow>().Single(row => row[column].ToString() == value);
        }

        [Fact]
        public void AppsInfo_BrowsersAndMailClients()
        {
            using (StandIn standIn = new StandIn())
            {
                // Browser keys are written under both the wow6432node view and the plain view,
                // each with a display value.
                standIn.SetValues(@"software\wow6432node\clients\startmenuinternet\firefox-308046b0af4a39cb", "", "Mozilla Firefox");
                standIn.SetValues(@"software\clients\startmenuinternet\iexplore.exe", "", "Internet Explorer");
                standIn.SetValues(@"software\clients\mail\Hotmail");
                standIn.SetValues(@"software\clients\mail\Windows Mail");
                standIn.SetValues(@"software\clients\mail\Mozilla Thunderbird");

                DataRow apps = standIn.RunTables().Tables["AppsInfo"].Rows[0];

                // Only the name from the wow6432node key reaches browsers. Each name is followed
                // by ", ".
                Assert.Equal("Mozilla Firefox, ", apps["browsers"]);
                // Three mail-client subkeys exist but only one is listed, so the collector does
                // not report every subkey.
                Assert.Equal("Mozilla Thunderbird, ", apps["mail_clients"]);
            }
        }

        [Fact]
        public void AppsNoMS_BothUninstallViews_AndSqlServerFound()
        {
            using (StandIn standIn = new StandIn())
            {
                string uninstall = @"software\microsoft\windows\currentversion\uninstall\";
                // The DisplayName holds text after an embedded NUL, and the row is later found
                // under the text before it. SetValues returns a file path, and the file's write
                // time set on the next line is what comes back as app_install_date.
                string contoso = standIn.SetValues(uninstall + "contoso", "DisplayName", "Contoso Tool\0junk", "Publisher", "Contoso Ltd", "DisplayVersion", "2.1");
                File.SetLastWriteTimeUtc(contoso, new DateTime(2024, 3, 1, 12, 0, 0, DateTimeKind.Utc));
                // Two entries carry the platform vendor as publisher and are left out of AppsNoMS,
                // which leaves exactly two rows.
                standIn.SetValues(uninstall + "office", "DisplayName", "Office", "Publisher", "Microsoft Corporation");
                standIn.SetValues(uninstall + "sql2019", "DisplayName", "Microsoft SQL Server 2019 (64-bit)", "Publisher", "Microsoft Corporation");
                standIn.SetValues(@"software\wow6432node\microsoft\windows\currentversion\uninstall\7-zip", "DisplayName", "7-Zip", "Publisher", "Igor Pavlov");

                DataSet tables = standIn.RunTables();

                DataTable apps = tables.Tables["AppsNoMS"];
                Assert.Equal(2, apps.Rows.Count);
                DataRow tool = Row(apps, "app_name", "Contoso Tool");
                Assert.Equal("Contoso Ltd", tool["app_publisher"]);
                Assert.Equal("2.1", tool["display_version"]);
                // Parsing with the invariant culture and converting to UTC keeps the comparison
                // independent of the test machine's culture and time zone.
                Assert.Equal(new DateTime(2024, 3, 1, 12, 0, 0, DateTimeKind.Utc), DateTime.Parse(tool["app_install_date"].ToString(), CultureInfo.InvariantCulture).ToUniversalTime());
                // An entry with no DisplayVersion value gives an empty string in the table, not a
                // null.
                Assert.Equal("", Row(apps, "app_name", "7-Zip")["display_version"]);

                // The SQL Server found is queried through the local default instance.
                Assert.Equal(5, standIn.ZipEntries().Count(name => name.StartsWith("sql_")));
            }
        }

        [Fact]
        public void ScheduledTasks_FromTaskCache()
        {
            using (StandIn standIn = new StandIn())
            {
                // The Actions value is stored as UTF-16 bytes with extra characters around the
                // program path. The actions column holds only the path.
                byte[] actions = Encoding.Unicode.GetBytes("\u0003\u0001" + @"C:\Tools\updater.exe" + "\u0000\u0007");
                standIn.SetValues(@"software\microsoft\windows nt\currentversion\schedule\taskcache\tasks\{0a1b2c3d-1111-2222-3333-444455556666}",
                    "Path", @"\Updater", "Actions", actions, "Description", "Keeps the tools current");

                DataRow task = standIn.RunTables().Tables["scheduled_tasks"].Rows.Cast<DataRow>().Single();

                // The task id is the subkey name, with its braces kept.
                Assert.Equal("{0a1b2c3d-1111-2222-3333-444455556666}", task["id"]);
                Assert.Equal(@"\Updater", task["path"]);
                Assert.Equal(@"C:\Tools\updater.exe", task["actions"]);
                Assert.Equal("Keeps the tools current", task["description"]);
            }
        }

        [Fact]
        public void VulnerabilityPatches_ApplicableFromWindowsVersion()
        {
            using (StandIn standIn = new StandIn())
            {
                // Only the product name, build number and release id are set. The applicable
                // column is compared as the text "true" or "false", not as a bool.
                standIn.SetValues(@"software\microsoft\windows nt\currentversion", "productName", "Windows 10 Pro", "CurrentBuildNumber", "18363", "ReleaseId", "1909");

                DataTable patches = standIn.RunTables().Tables["vulnerability_patches"];

                Assert.Equal("true", Row(patches, "name", "CVE-2020-0601")["applicable"]);
                Assert.Equal("true", Row(patches, "name", "CVE-2020-0796")["applicable"]);
                Assert.Equal("false", Row(patches, "name", "CVE-2019-0708")["applicable"]);
                Assert.Equal("false", Row(patches, "name", "CVE-2021-31166")["applicable"]);
            }
        }
    }
}
