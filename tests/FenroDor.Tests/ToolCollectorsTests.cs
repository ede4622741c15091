/*
 * Gives StandIn.SaveOutput a command name, its argument string and the lines that command should
 * print, then runs the program and checks the tables parsed from those lines. The argument strings
 * must match the collectors' own calls exactly, so PendingUpdatesArgs is kept character for
 * character. Blank lines, headers and trailing lines such as "Ok." are included because the
 * parsers have to skip them. The theory at the end checks the SMB1 result for a running and for a
 * stopped service state.
 */
using System.Data;
using System.Linq;
using Xunit;

namespace FenroDor.Tests
{
    /// <summary>
    /// The collectors that parse what System32 tools print, on saved outputs in Windows' layout.
    /// </summary>
    public class ToolCollectorsTests
    {
        // PendingUSearcher's argument, copied as it stands.
        private const string PendingUpdatesArgs = "-enc QAAoACgATgBlAHcALQBPAGIAagBlAGMAdAAgAC0AQwBvAG0ATwBiAGoAZQBjAHQAIABNAGkAYwByAG8AcwBvAGYAdAAuAFUAcABkAGEAdABlAC4AUwBlAHMAcwBpAG8AbgApAC4AQwByAGUAYQB0AGUAdQBwAGQAYQB0AGUAUwBlAGEAcgBjAGgAZQByACgAKQAuAFMAZQBhAHIAYwBoACgAJwBJAHMASABpAGQAZABlAG4APQAwACAAYQBuAGQAIABJAHMASQBuAHMAdABhAGwAbABlAGQAPQAwACcAKQAuAFUAcABkAGEAdABlAHMAKQB8ACAAUwBlAGwAZQBjAHQALQBPAGIAagBlAGMAdAAgAFQAaQB0AGwAZQA=";

        [Fact]
        public void ToolOutputs_BecomeTables()
        {
            using (StandIn standIn = new StandIn())
            {
                standIn.SaveOutput("tasklist", "/V /NH",
                    "",
                    "System Idle Process              0 Services                   0          8 K Unknown         NT AUTHORITY\\SYSTEM                                   105:32:18 N/A",
                    "explorer.exe                  4321 Console                    1     85,432 K Running         WS1\\alice                                               0:00:12 Program Manager");
                // With -b, the owner lines follow each connection line. A service name and a
                // bracketed image are joined with a space into process_name. The "Can not obtain
                // ownership" line gives an empty name, and a UDP line has no state.
                standIn.SaveOutput("netstat", "-n -b -a -o",
                    "",
                    "Active Connections",
                    "",
                    "  Proto  Local Address          Foreign Address        State           PID",
                    "  TCP    0.0.0.0:135            0.0.0.0:0              LISTENING       1000",
                    "  RpcSs",
                    " [svchost.exe]",
                    "  TCP    0.0.0.0:445            0.0.0.0:0              LISTENING       4",
                    " Can not obtain ownership information",
                    "  UDP    [::1]:1900             *:*                                    3100",
                    "  SSDPSRV",
                    " [svchost.exe]");
                // Each rule begins at a "Rule Name:" line. The dashed rule line, the unlabeled
                // ICMP type and code lines, and the closing "Ok." do not become fields or rows.
                standIn.SaveOutput("netsh", "advfirewall firewall show rule name=all",
                    "",
                    "Rule Name:                            Remote Desktop - User Mode (TCP-In)",
                    "----------------------------------------------------------------------",
                    "Enabled:                              Yes",
                    "Direction:                            In",
                    "Profiles:                             Domain,Private,Public",
                    "Grouping:                             Remote Desktop",
                    "LocalIP:                              Any",
                    "RemoteIP:                             Any",
                    "Protocol:                             TCP",
                    "LocalPort:                            3389",
                    "RemotePort:                           Any",
                    "Edge traversal:                       No",
                    "Action:                               Allow",
                    "",
                    "Rule Name:                            File and Printer Sharing (Echo Request - ICMPv4-In)",
                    "----------------------------------------------------------------------",
                    "Enabled:                              No",
                    "Protocol:                             ICMPv4",
                    "                                      Type    Code",
                    "                                      8       Any",
                    "Action:                               Allow",
                    "",
                    "Ok.",
                    "");
                // The State lines have no colon. Their values are taken in section order, which is
                // Domain, Private, then Public.
                standIn.SaveOutput("netsh", "advfirewall show allprofiles",
                    "",
                    "Domain Profile Settings:",
                    "----------------------------------------------------------------------",
                    "State                                 ON",
                    "",
                    "Private Profile Settings:",
                    "----------------------------------------------------------------------",
                    "State                                 ON",
                    "",
                    "Public Profile Settings:",
                    "----------------------------------------------------------------------",
                    "State                                 OFF",
                    "Ok.");
                // Each line is split into a label and a value at the colon that ends the label.
                // Text values such as Never and None are kept as written.
                standIn.SaveOutput("net", "accounts",
                    "Force user logoff how long after time expires?:       Never",
                    "Minimum password age (days):                          0",
                    "Maximum password age (days):                          42",
                    "Minimum password length:                              8",
                    "Length of password history maintained:               None",
                    "Lockout threshold:                                    Never",
                    "Lockout duration (minutes):                           30",
                    "Lockout observation window (minutes):                 30",
                    "Computer role:                                        WORKSTATION",
                    "The command completed successfully.");
                // The "Title" header and its dashes are skipped, and each line after them becomes
                // one row of PendingUpdates.
                standIn.SaveOutput("powershell", PendingUpdatesArgs,
                    "",
                    "Title",
                    "-----",
                    "2026-01 Cumulative Update for Windows 10 Version 22H2 for x64-based Systems (KB5034122)");

                DataSet tables = standIn.RunTables();

                DataRow explorer = tables.Tables["Tasklist"].Rows.Cast<DataRow>().Single(row => row["image_name"].ToString() == "explorer.exe");
                Assert.Equal("4321", explorer["pid"]);
                Assert.Equal("Console", explorer["session_name"]);
                Assert.Equal("85,432 K", explorer["mem_usage"]);
                Assert.Equal("Running", explorer["status"]);
                Assert.Equal(@"WS1\alice", explorer["user_name"]);
                Assert.Equal("Program Manager", explorer["window_title"]);
                Assert.Equal(2, tables.Tables["Tasklist"].Rows.Count);

                DataRow[] netstat = tables.Tables["Netstat"].Rows.Cast<DataRow>().ToArray();
                Assert.Equal(3, netstat.Length);
                // The column order is protocol, local address, local port, foreign address,
                // foreign port, state, process name and pid. The port is split off at the last
                // colon, so "[::1]:1900" gives "[::1]" and "1900".
                Assert.Equal(new[] { "TCP", "0.0.0.0", "135", "0.0.0.0", "0", "LISTENING", "RpcSs [svchost.exe]", "1000" }, netstat[0].ItemArray);
                Assert.Equal("", netstat[1]["process_name"]);
                Assert.Equal(new[] { "UDP", "[::1]", "1900", "*", "*", "", "SSDPSRV [svchost.exe]", "3100" }, netstat[2].ItemArray);

                DataRow[] rules = tables.Tables["Firewall"].Rows.Cast<DataRow>().ToArray();
                Assert.Equal(2, rules.Length);   // one row a rule, however many blank lines follow
                Assert.Equal("Remote Desktop - User Mode (TCP-In)", rules[0]["rule_name"]);
                Assert.Equal("Yes", rules[0]["enabled"]);
                Assert.Equal("3389", rules[0]["local_port"]);
                Assert.Equal("Allow", rules[0]["action"]);
                Assert.Equal("No", rules[1]["enabled"]);
                Assert.Equal("", rules[1]["local_port"]);   // not inherited from the rule before it
                Assert.Equal(new[] { "ON", "ON", "OFF" }, tables.Tables["FirewallStatus"].Rows[0].ItemArray);

                // The whole net accounts output fills one row, with each label mapped to its own
                // column.
                DataRow policy = tables.Tables["AccountsPolicy"].Rows.Cast<DataRow>().Single();
                Assert.Equal("42", policy["max_passw_age"]);
                Assert.Equal("8", policy["min_passw_len"]);
                Assert.Equal("WORKSTATION", policy["comp_role"]);

                Assert.Equal("2026-01 Cumulative Update for Windows 10 Version 22H2 for x64-based Systems (KB5034122)",
                    tables.Tables["PendingUpdates"].Rows.Cast<DataRow>().Single()["update"]);
            }
        }

        /// <summary>
        /// Only the STATE line changes between cases. A RUNNING state gives "yes" and a STOPPED
        /// state gives "no".
        /// </summary>
        [Theory]
        [InlineData("4  RUNNING", "yes")]
        [InlineData("1  STOPPED", "no")]
        public void Smb1Check_FromServiceState(string state, string detected)
        {
            using (StandIn standIn = new StandIn())
            {
                standIn.SaveOutput("sc", "query mrxsmb10",
                    "",
                    "SERVICE_NAME: mrxsmb10",
                    "        TYPE               : 2  FILE_SYSTEM_DRIVER",
                    "        STATE              : " + state,
                    "        WIN32_EXIT_CODE    : 0  (0x0)");

                // Without any saved sc output, the full run reports "no" in this same column.
                Assert.Equal(detected, standIn.RunTables().Tables["Smb1Check"].Rows[0]["detected"]);
            }
        }
    }
}
