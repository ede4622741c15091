/*
 * Builds fake WMI data as XML files under StandIn's Windir, runs the program, and checks the
 * tables it produces. SaveInstances writes one file per WMI class. Instance turns alternating
 * name/value arguments into an instance element, and Update fixes the properties that every
 * QuickFixEngineering row here shares. The tests cover installed updates from QuickFixEngineering
 * and System event records, CVE patch status derived from those updates and registry values, and
 * shared folders built from share security settings joined with Win32_Share.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace FenroDor.Tests
{
    /// <summary>
    /// WinUpdatesSearcher and SharesCollector on WMI instances the test saves.
    /// </summary>
    public class WmiJobsTests
    {
        /// <summary>
        /// The file is named after the WMI class, and a second call for the same class overwrites
        /// the earlier one, so every instance of a class must be passed in a single call.
        /// </summary>
        internal static void SaveInstances(StandIn standIn, string className, params string[] instances)
        {
            string dir = Path.Combine(standIn.Windir, "System32", "wbem");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, className + ".xml"), "<instances>" + string.Concat(instances) + "</instances>");
        }

        /// <summary>
        /// Pairs alternate name, value; an odd count makes the last pairs[i + 1] index out of
        /// range. For example, Instance("Name", "data") yields "&lt;instance&gt;&lt;property
        /// name='Name'&gt;data&lt;/property&gt;&lt;/instance&gt;".
        /// </summary>
        private static string Instance(params string[] pairs)
        {
            string xml = "<instance>";
            for (int i = 0; i < pairs.Length; i += 2)
                xml += "<property name='" + pairs[i] + "'>" + pairs[i + 1] + "</property>";
            return xml + "</instance>";
        }

        /// <summary>
        /// Every instance made this way has InstalledBy "NT AUTHORITY\SYSTEM"; KB5001 is built
        /// directly so that it can carry a machine-local user instead.
        /// </summary>
        internal static string Update(string id, string description, string installedOn)
        {
            return Instance("HotFixID", id, "Description", description, "InstalledBy", @"NT AUTHORITY\SYSTEM", "InstalledOn", installedOn);
        }

        /// <summary>
        /// Invariant parsing keeps the checks independent of the test machine's culture, whatever
        /// string form the cell holds.
        /// </summary>
        private static DateTime Date(object value)
        {
            return DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture);
        }

        [Fact]
        public void WinUpdates_FromQuickFixEngineeringAndSystemEvents()
        {
            using (StandIn standIn = new StandIn())
            {
                // A Local-kind time, so that its FILETIME below round-trips to the same local
                // value the assertion compares against.
                DateTime fileTimeDate = new DateTime(2021, 3, 12, 8, 30, 0, DateTimeKind.Local);
                SaveInstances(standIn, "Win32_QuickFixEngineering",
                    Instance("HotFixID", "KB5001", "Description", "Security Update", "InstalledBy", Environment.MachineName + @"\admin", "InstalledOn", "3/9/2021"),
                    Update("KB5002", "Update", "20210310"),
                    Update("KB5003", "Security Update", fileTimeDate.ToFileTime().ToString("x16")),
                    Update("KB5004", "Hotfix", ""));
                // Only the first record is a successful install (event 19 in the System log); the
                // failure (event 20) and the Application-log record must not produce rows.
                SaveInstances(standIn, "Win32_NTLogEvent",
                    Instance("Logfile", "System", "EventCode", "19", "TimeWritten", "20210311120000.000000-000", "User", @"NT AUTHORITY\SYSTEM",
                        "Message", "Installation Successful: Windows successfully installed the following update: Security Update (KB939769)"),
                    Instance("Logfile", "System", "EventCode", "20", "TimeWritten", "20210311120000.000000-000", "User", "x",
                        "Message", "Installation Failure: Windows failed to install the following update: Update (KB111111)"),
                    Instance("Logfile", "Application", "EventCode", "19", "TimeWritten", "20210311120000.000000-000", "User", "x",
                        "Message", "Other (KB222222)"));

                // The expected order puts the QuickFixEngineering rows first, in saved order, and
                // the event-log update after them.
                DataTable updates = standIn.RunTables().Tables["WinUpdates"];

                Assert.Equal(new[] { "KB5001", "KB5002", "KB5003", "KB5004", "KB939769" }, updates.Rows.Cast<DataRow>().Select(row => row["update_id"].ToString()));
                // The saved value is machine name + "\admin"; only the part after the local
                // machine prefix is expected.
                Assert.Equal("admin", updates.Rows[0]["installed_by"]);
                Assert.Equal(new DateTime(2021, 3, 9), Date(updates.Rows[0]["installed_on"]));
                Assert.Equal(new DateTime(2021, 3, 10), Date(updates.Rows[1]["installed_on"]));
                Assert.Equal(fileTimeDate, Date(updates.Rows[2]["installed_on"]));
                // An empty InstalledOn gives DBNull rather than a default date.
                Assert.Equal(DBNull.Value, updates.Rows[3]["installed_on"]);
                // TimeWritten "20210311120000.000000-000" is expected as 11 March 2021, 12:00.
                Assert.Equal(new DateTime(2021, 3, 11, 12, 0, 0), Date(updates.Rows[4]["installed_on"]));
            }
        }

        [Fact]
        public void VulnerabilityPatches_FromInstalledUpdates()
        {
            using (StandIn standIn = new StandIn())
            {
                // These registry values feed the os_version checked below: the product name
                // followed by the build number.
                standIn.SetValues(@"software\microsoft\windows nt\currentversion", "productName", "Windows 10 Pro", "CurrentBuildNumber", "18363", "ReleaseId", "1909");
                // The set mixes a KB saved twice, four dated security updates from April to July
                // 2020, a plain "Update" from November, and an undated security update, so each
                // CVE case sees a different subset.
                SaveInstances(standIn, "Win32_QuickFixEngineering",
                    Update("KB4528760", "Security Update", "1/14/2020"), Update("KB4528760", "Security Update", "1/14/2020"),
                    Update("KB1", "Security Update", "4/14/2020"), Update("KB2", "Security Update", "5/12/2020"),
                    Update("KB3", "Security Update", "6/9/2020"), Update("KB4", "Security Update", "7/14/2020"),
                    Update("KB5", "Update", "11/10/2020"), Update("KB6", "Security Update", ""));

                DataTable patches = standIn.RunTables().Tables["vulnerability_patches"];
                Func<string, object> patched = name => patches.Rows.Cast<DataRow>().Single(row => row["name"].ToString() == name)["patched"];

                Assert.Equal("Windows 10 Pro 18363", patches.DataSet.Tables["SystemInfo"].Rows[0]["os_version"]);
                Assert.Equal("true", patched("CVE-2020-0601"));   // its KB is installed
                Assert.Equal("?", patched("CVE-2020-0796"));      // four security updates since the cutoff, past a repeated one
                Assert.Equal("false", patched("CVE-2020-16898")); // the newest dated one is older than the cutoff
            }
        }

        [Fact]
        public void SharedFolders_FromShareSecurityAndAdminShares()
        {
            using (StandIn standIn = new StandIn())
            {
                // The first share's DACL has two ACEs: AceType 0 for Everyone and AceType 1 for
                // CREATOR OWNER, both with an empty Domain.
                SaveInstances(standIn, "Win32_LogicalShareSecuritySetting",
                    "<instance><property name='Name'>data</property><method name='GetSecurityDescriptor'><property name='Descriptor'><object>"
                    + "<property name='DACL'><array>"
                    + "<object><property name='AccessMask'>2032127</property><property name='AceType'>0</property>"
                    + "<property name='Trustee'><object><property name='Name'>Everyone</property><property name='Domain'></property></object></property></object>"
                    + "<object><property name='AccessMask'>1245631</property><property name='AceType'>1</property>"
                    + "<property name='Trustee'><object><property name='Name'>CREATOR OWNER</property><property name='Domain'></property></object></property></object>"
                    + "</array></property></object></property></method></instance>",
                    // a null DACL
                    "<instance><property name='Name'>open</property><method name='GetSecurityDescriptor'><property name='Descriptor'><object/></property></method></instance>");
                // C$ has no security-setting instance, yet it still gets a row; the rows follow
                // the order of the Win32_Share instances.
                SaveInstances(standIn, "Win32_Share",
                    Instance("Name", "data", "Path", @"C:\Shares\data"),
                    Instance("Name", "open", "Path", @"C:\Shares\open"),
                    Instance("Name", "C$", "Path", @"C:\"));

                DataTable shares = standIn.RunTables().Tables["SharedFolders"];

                Assert.Equal(3, shares.Rows.Count);
                DataRow data = shares.Rows[0];
                Assert.Equal("data", data["share_name"]);
                Assert.Equal(@"C:\Shares\data", data["abs_path"]);
                Assert.Equal("", data["acl"]);
                // Each trustee is followed by ", "; the AceType 1 entry is marked "(denied)", and
                // both entries appear in Users and in Write_Permissions alike.
                Assert.Equal(@"Everyone, \CREATOR OWNER (denied), ", data["Users"]);
                Assert.Equal(@"Everyone, \CREATOR OWNER (denied), ", data["Write_Permissions"]);
                // The empty descriptor object (a null DACL) leaves acl, Users and
                // Write_Permissions as empty strings rather than DBNull.
                Assert.Equal(new object[] { "open", @"C:\Shares\open", "", "", "" }, shares.Rows[1].ItemArray);
                Assert.Equal("C$", shares.Rows[2]["share_name"]);
                Assert.Equal(@"C:\", shares.Rows[2]["abs_path"]);
            }
        }
    }
}
