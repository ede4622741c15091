/*
 * Tests the patch checkers on hand-built OsInfo values. It covers applicability by OS name and
 * release, the KB-and-cutoff verdict, and the Exchange gate through a whole collection run under
 * StandIn. It also checks EternalBlue's comparison of srv.sys's file version, using an assembly
 * compiled into a temporary windir. Each check gets a row from a fresh table with the
 * vulnerability_patches columns.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.CSharp;
using SysVulnCheck;
using SysVulnCheck.PatchesCheckers;
using Xunit;

namespace FenroDor.Tests
{
    public class CheckersTests
    {
        // The columns of WinUpdatesSearcher's "vulnerability_patches" table.
        private static DataRow NewRow()
        {
            // A new table per call, so no two checkers in a test share a table.
            DataTable table = new DataTable("vulnerability_patches");
            foreach (string column in new[] { "name", "codename", "security_bulletin", "affected_file", "detected_ver", "expected_ver", "patched", "applicable", "debug1" })
                table.Columns.Add(column, typeof(string));
            return table.NewRow();
        }

        private static OsInfo Os(string name, string build, string release, params string[] kbs)
        {
            // Only the installed KB names vary. An empty dictionary and DateTime.MinValue fill the
            // remaining arguments.
            return new OsInfo(name, build, release, new List<string>(kbs), new Dictionary<string, DateTime>(), DateTime.MinValue);
        }

        // Security updates dated days_after the cutoff; the newest one is the last security update.
        private static OsInfo OsWithUpdates(string cutoff, int count, int days_after)
        {
            // "KB1" matches no checker's list, so the result turns on the dated updates rather
            // than the no-updates case.
            OsInfo os = Os("Windows 10 Pro", "18363", "1909", "KB1");
            // E.g. days_after -1 dates every update one day before the cutoff and 0 dates them on
            // it.
            DateTime date = DateTime.ParseExact(cutoff, "yyyyMMdd", null).AddDays(days_after);
            for (int i = 0; i < count; i++)
                os.security_patches.Add("KB" + (100 + i), date);
            os.last_security_update = date;
            return os;
        }

        [Theory]
        [InlineData("Windows 7 Professional", "7601", "", "true")]        // affected name
        [InlineData("Windows 8.1 Pro", "9600", "", "false")]              // unaffected name
        [InlineData("Windows Server 2003", "3790", "", "true")]           // Server name with a listed build number
        public void BlueKeep_AppliesByName(string os_name, string build, string release, string expected)
        {
            DataRow row = new BlueKeepChecker(NewRow(), Os(os_name, build, release)).checkForVulnerability();
            Assert.Equal(expected, row["applicable"]);
        }

        [Theory]
        [InlineData("Windows 10 Pro", "1909", "true")]                    // listed release ID
        [InlineData("Windows 10 Pro", "2004", "false")]                   // unlisted release ID
        [InlineData("Windows Server 2012 R2 Standard", "", "false")]      // 2012 R2 not named
        public void CurveBall_WindowsTenAndServerNeedAListedRelease(string os_name, string release, string expected)
        {
            DataRow row = new CurveBallChecker(NewRow(), Os(os_name, "", release, "KB1")).checkForVulnerability();
            Assert.Equal(expected, row["applicable"]);
        }

        [Fact]
        public void Server2008R2_IsNotServer2008()
        {
            // The same 2008 R2 system is refused by MS08_067_Checker but accepted by
            // BlueKeepChecker, so name matching must tell "2008" from "2008 R2".
            DataRow row = new MS08_067_Checker(NewRow(), Os("Windows Server 2008 R2 Standard", "7601", "")).checkForVulnerability();
            Assert.Equal("false", row["applicable"]);
            row = new BlueKeepChecker(NewRow(), Os("Windows Server 2008 R2 Standard", "7601", "")).checkForVulnerability();
            Assert.Equal("true", row["applicable"]);
        }

        [Fact]
        public void KbAndCutoffRules()
        {
            // No installed updates at all: nothing to compare.
            Assert.Equal("?", new BlueKeepChecker(NewRow(), Os("Windows 7 Professional", "7601", "")).checkForVulnerability()["patched"]);
            // A listed KB.
            Assert.Equal("true", new BlueKeepChecker(NewRow(), Os("Windows 7 Professional", "7601", "", "KB4499164")).checkForVulnerability()["patched"]);
            // The newest security update is older than the cutoff.
            Assert.Equal("false", new EternalDarknessChecker(NewRow(), OsWithUpdates("20200312", 9, -1)).checkForVulnerability()["patched"]);
            // Five security updates on or after the cutoff, then four.
            Assert.Equal("true", new EternalDarknessChecker(NewRow(), OsWithUpdates("20200312", 5, 0)).checkForVulnerability()["patched"]);
            // Nine updates dated before the cutoff give "false". Five on or after it give "true",
            // but four give "?", so a newer update alone is not enough below five.
            Assert.Equal("?", new EternalDarknessChecker(NewRow(), OsWithUpdates("20200312", 4, 3)).checkForVulnerability()["patched"]);
        }

        [Theory]
        [InlineData("Windows Server 2016 Standard", "14393", "1607", null, "false", "?")]     // no Exchange
        [InlineData("Windows Server 2008 R2 Enterprise", "7601", "", "v14", "true", "false")]  // Exchange 2010 SP3, updates from 2019 only
        public void ExchangeChecker_AppliesWhereExchangeIsInstalled(string os_name, string build, string release, string exchange, string applicable, string patched)
        {
            using (StandIn standIn = new StandIn())
            {
                // Arguments after the key path alternate value name and value.
                standIn.SetValues(@"software\microsoft\windows nt\currentversion", "productName", os_name, "CurrentBuildNumber", build, "ReleaseId", release);
                if (exchange != null)
                    standIn.SetValues(@"software\microsoft\exchangeserver\" + exchange + @"\setup");
                // The only security update predates the CVE-2021-26857 cutoff, so the Exchange
                // case expects "false".
                WmiJobsTests.SaveInstances(standIn, "Win32_QuickFixEngineering", WmiJobsTests.Update("KB4530734", "Security Update", "12/10/2019"));

                // Single throws unless exactly one row carries that name.
                DataRow row = standIn.RunTables().Tables["vulnerability_patches"].Rows.Cast<DataRow>().Single(r => r["name"].ToString() == "CVE-2021-26857");
                // In the first case Server 2016 1607 matches the names and release IDs, yet with
                // no Exchange key create_row sets applicable "false" and patched stays "?".
                Assert.Equal(applicable, row["applicable"]);
                Assert.Equal(patched, row["patched"]);
            }
        }

        [Theory]
        [InlineData("6.1.7601.23688", "false")]
        [InlineData("6.1.7601.23689", "true")]
        public void EternalBlue_ComparesSrvSysWithFixedVersion(string file_version, string expected)
        {
            // A unique folder per run keeps runs from colliding and is removed in finally.
            string windir = Path.Combine(Path.GetTempPath(), "eb_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(windir, "System32", "drivers"));
            string old_windir = Environment.GetEnvironmentVariable("windir");
            try
            {
                CompilerParameters parameters = new CompilerParameters();
                parameters.OutputAssembly = Path.Combine(windir, "System32", "drivers", "srv.sys");
                // The compiled assembly carries the requested file version resource, standing in
                // as srv.sys.
                CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters,
                    "[assembly: System.Reflection.AssemblyFileVersion(\"" + file_version + "\")] class C {}");
                Assert.Empty(results.Errors);
                Environment.SetEnvironmentVariable("windir", windir);

                DataRow row = new EternalBlueChecker(NewRow(), Os("Windows 7 Professional", "7601", "", "KB1")).checkForVulnerability();
                Assert.Equal(expected, row["patched"]);
                Assert.Equal(file_version, row["detected_ver"]);
                // The expected version is fixed; 6.1.7601.23688, one revision below it, reports
                // "false".
                Assert.Equal("6.1.7601.23689", row["expected_ver"]);
            }
            finally
            {
                // Restores windir even on failure, since the WMI classes built off Windows also
                // read windir.
                Environment.SetEnvironmentVariable("windir", old_windir);
                Directory.Delete(windir, true);
            }
        }
    }
}
