/*
 * Runs the whole program on StandIn's environment and checks the zip name, the tables and the
 * clean-up of working folders. The other tests write event logs through WriteLog, and each checks
 * the tables built from those logs: logins, Terminal Services sessions, account and group changes,
 * application, PowerShell and System events. Event, Named and Unnamed come from StandIn through
 * using static. Logon wraps these helpers into a Security-Auditing logon event with the field
 * names the program reads. T0 is in UTC so that event times do not shift with the test machine's
 * zone. Table values come back as strings.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;
using static FenroDor.Tests.StandIn;

namespace FenroDor.Tests
{
    /// <summary>
    /// The program started on a stand-in Windows as the README's start command starts it.
    /// </summary>
    public class StandInRunTests
    {
        private static readonly DateTime T0 = new DateTime(2026, 1, 5, 10, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// record is passed to Event as a separate number for each event. process fills
        /// ProcessName, and the last Security event below uses it to mark an SSH failure.
        /// workstation defaults to WS1.
        /// </summary>
        private static string Logon(int id, int record, int seconds, string ip, string user, int type, string process = "-", string workstation = "WS1")
        {
            return Event(id, record, T0.AddSeconds(seconds), "Microsoft-Windows-Security-Auditing", Named(
                "TargetUserName", user, "TargetDomainName", "CORP", "LogonType", type.ToString(), "LogonProcessName", "NtLmSsp ",
                "WorkstationName", workstation, "ProcessName", process, "IpAddress", ip));
        }

        private static DataRow Row(DataSet tables, string table, string column, string value)
        {
            return tables.Tables[table].Rows.Cast<DataRow>().Single(row => row[column].ToString() == value);
        }

        [Fact]
        public void FullRun_WritesZipWithTablesAndTrace_AndCleansUp()
        {
            using (StandIn standIn = new StandIn())
            {
                // Program clears the Logs folder before the run.
                Directory.CreateDirectory("/Logs");
                // The file makes /Logs non-empty, so its absence after the run shows that the
                // whole folder was removed.
                File.WriteAllText("/Logs/earlier.txt", "x");

                // A relative /outdir is taken from the working directory.
                string output;
                // Run returns the exit code, 0 here. Its console text is checked next for the
                // closing message.
                Assert.Equal(0, ProgramRun.Run(out output, standIn.Env, standIn.Root, "/noupdate", "/outdir:out"));
                Assert.Contains("Done.", output);

                string zip = Path.GetFileName(standIn.Zip);
                // The zip name is ESVC_, then the machine name, then an underscore, then 14 digits
                // before .zip.
                Assert.StartsWith("ESVC_" + Environment.MachineName + "_", zip);
                Assert.Matches(@"_\d{14}\.zip$", zip);
                // The run also adds its own trace to the zip as a log_ entry ending in .ii.
                Assert.Contains(standIn.ZipEntries(), name => name.StartsWith("log_") && name.EndsWith(".ii"));
                // No scripts folder and no SQL Server: no script or SQL output either.
                Assert.DoesNotContain(standIn.ZipEntries(), name => name.EndsWith(".txt"));

                DataSet tables = standIn.Tables();
                Assert.Equal("true", tables.Tables["SystemInfo"].Rows[0]["admin"]);
                // The vulnerability_patches table has 19 rows even with no Windows version values
                // set. Only the applicable column depends on those values.
                Assert.Equal(19, tables.Tables["vulnerability_patches"].Rows.Count);
                Assert.Equal("no", tables.Tables["Smb1Check"].Rows[0]["detected"]);
                // The SSH/FTP table is created even when no Security events were written.
                Assert.NotNull(tables.Tables["Unsuccessful_SSH_FTP_Stats"]);

                // After the run, the output folder, the seeded /Logs folder and the SQL log folder
                // are all gone.
                Assert.False(Directory.Exists("/ESETSysVulnCheck_out"));
                Assert.False(Directory.Exists("/Logs"));
                Assert.False(Directory.Exists("/SQL_logs"));
            }
        }

        [Fact]
        public void LoginAudit_FromSecurityLog()
        {
            using (StandIn standIn = new StandIn())
            {
                // The sequence is built so that each rule shows once. A local success at 0 s is
                // repeated at 2 s, and a local failure follows at 60 s. Five type-3 failures come
                // from one public source 30 s apart, staying within the 300 s gap and reaching the
                // threshold of 5. Then comes one type-10 remote success and one type-8 failure
                // from a private address whose process is sshd.exe.
                standIn.WriteLog("Security",
                    Logon(4624, 1, 0, "127.0.0.1", "alice", 2),
                    Logon(4624, 2, 2, "127.0.0.1", "alice", 2),       // a repeat within 4 s
                    Logon(4625, 3, 60, "127.0.0.1", "alice", 2),
                    Logon(4625, 4, 120, "203.0.113.5", "admin", 3, "-", "ATTACKER"),
                    Logon(4625, 5, 150, "203.0.113.5", "admin", 3, "-", "ATTACKER"),
                    Logon(4625, 6, 180, "203.0.113.5", "admin", 3, "-", "ATTACKER"),
                    Logon(4625, 7, 210, "203.0.113.5", "admin", 3, "-", "ATTACKER"),
                    Logon(4625, 8, 240, "203.0.113.5", "admin", 3, "-", "ATTACKER"),
                    Logon(4624, 9, 600, "198.51.100.7", "bob", 10, "-", "HOME"),
                    Logon(4625, 10, 700, "192.168.1.9", "root", 8, @"C:\Program Files\OpenSSH\sshd.exe"));

                DataSet tables = standIn.RunTables();

                // All ten events are copied into security_logs, including the 2 s repeat that the
                // counts drop.
                Assert.Equal(10, tables.Tables["security_logs"].Rows.Count);

                DataRow alice = Row(tables, "UserLoginStatistics", "user", @"CORP\alice");
                // The local success counts once because of the 4 s repeat rule.
                Assert.Equal("1", alice["local_successful_count"]);
                Assert.Equal("1", alice["local_failed_count"]);
                Assert.Equal("5", Row(tables, "UserLoginStatistics", "user", @"CORP\admin")["remote_failed_count"]);
                Assert.Equal("1", Row(tables, "UserLoginStatistics", "user", @"CORP\bob")["remote_successful_count"]);
                // The type-8 failure counts as remote even though its address is private.
                Assert.Equal("1", Row(tables, "UserLoginStatistics", "user", @"CORP\root")["remote_failed_count"]);

                // Only the five-attempt chain reaches the threshold, so this table has a single
                // row.
                DataRow byUser = tables.Tables["UnsuccessfulLoginAttemptsByUser"].Rows.Cast<DataRow>().Single();
                Assert.Equal(@"CORP\admin", byUser["user"]);
                Assert.Equal("5", byUser["attempts_count"]);
                Assert.Equal("REMOTE", byUser["type"]);

                DataRow bySrc = tables.Tables["UnsuccessfulRemoteLoginBySrc"].Rows.Cast<DataRow>().Single();
                Assert.Equal("203.0.113.5", bySrc["source_ip"]);
                // source_workst takes the WorkstationName field of the chain's events.
                Assert.Equal("ATTACKER", bySrc["source_workst"]);
                Assert.Equal("5", bySrc["attempts_count"]);
                Assert.Equal(@"CORP\admin, ", bySrc["users"]);

                DataRow remote = tables.Tables["SuccessfulRemoteLogins"].Rows.Cast<DataRow>().Single();
                // account holds the bare user name, while the user column joins the domain and the
                // user with a backslash.
                Assert.Equal("bob", remote["account"]);
                Assert.Equal("198.51.100.7", remote["source_ip"]);

                // The failure whose ProcessName ends in sshd.exe is counted under SSH, and nothing
                // is counted under FTP.
                Assert.Equal("1", tables.Tables["Unsuccessful_SSH_FTP_Stats"].Rows[0]["SSH"]);
                Assert.Equal("0", tables.Tables["Unsuccessful_SSH_FTP_Stats"].Rows[0]["FTP"]);

                // The private-address failure is absent, so the sum covers only the public source.
                DataRow ipSum = tables.Tables["UnsuccessfulRemoteLoginIPSum"].Rows.Cast<DataRow>().Single();
                Assert.Equal("203.0.113.5", ipSum["source_ip"]);
                Assert.Equal("5", ipSum["attempts_count"]);
            }
        }

        [Fact]
        public void TerminalServicesTables_FromTheirOperationalLogs()
        {
            using (StandIn standIn = new StandIn())
            {
                // Events 21 and 24 describe the same session. Only event 21 reaches the table, as
                // the Single call below asserts.
                standIn.WriteLog("Microsoft-Windows-TerminalServices-LocalSessionManager/Operational",
                    Event(21, 7, T0, "Microsoft-Windows-TerminalServices-LocalSessionManager",
                        @"<UserData><EventXML xmlns='Event_NS'><User>CORP\bob</User><SessionID>2</SessionID><Address>198.51.100.7</Address></EventXML></UserData>"),
                    Event(24, 8, T0.AddMinutes(5), "Microsoft-Windows-TerminalServices-LocalSessionManager",
                        @"<UserData><EventXML xmlns='Event_NS'><User>CORP\bob</User><SessionID>2</SessionID><Address>198.51.100.7</Address></EventXML></UserData>"));
                standIn.WriteLog("Microsoft-Windows-TerminalServices-RemoteConnectionManager/Operational",
                    Event(1149, 3, T0, "Microsoft-Windows-TerminalServices-RemoteConnectionManager",
                        "<UserData><EventXML xmlns='Event_NS'><Param1>bob</Param1><Param2>CORP</Param2><Param3>198.51.100.7</Param3></EventXML></UserData>"));

                DataSet tables = standIn.RunTables();

                DataRow local = tables.Tables["terminalservices_localsessionmanager"].Rows.Cast<DataRow>().Single();
                Assert.Equal("21", local["event_id"]);
                Assert.Equal("198.51.100.7", local["source_ip"]);
                // domain and user are split at the backslash in the User element.
                Assert.Equal("CORP", local["domain"]);
                Assert.Equal("bob", local["user"]);
                // workstation_name does not appear in UserData, so it comes from another part of
                // the event as Event writes it.
                Assert.Equal("WS1.corp.example", local["workstation_name"]);

                DataRow remote = tables.Tables["terminalservices_remoteconnectionmanager"].Rows.Cast<DataRow>().Single();
                // For event 1149, Param1, Param2 and Param3 become user, domain and source_ip.
                Assert.Equal("1149", remote["event_id"]);
                Assert.Equal("198.51.100.7", remote["source_ip"]);
                Assert.Equal("CORP", remote["domain"]);
                Assert.Equal("bob", remote["user"]);
            }
        }

        [Fact]
        public void UsersGroupsLogs_FromSecurityLog()
        {
            using (StandIn standIn = new StandIn())
            {
                // The four events are a user created, a group created, a member added by SID only,
                // and a member added by distinguished name.
                standIn.WriteLog("Security",
                    Event(4720, 1, T0, "Microsoft-Windows-Security-Auditing", Named("TargetUserName", "eve", "TargetDomainName", "WS1", "TargetSid", "S-1-5-21-1-2-3-1001")),
                    Event(4731, 2, T0, "Microsoft-Windows-Security-Auditing", Named("TargetUserName", "Helpers", "TargetDomainName", "WS1")),
                    Event(4732, 3, T0, "Microsoft-Windows-Security-Auditing", Named("MemberName", "-", "MemberSid", "S-1-1-0", "TargetUserName", "Administrators")),
                    Event(4728, 4, T0, "Microsoft-Windows-Security-Auditing", Named("MemberName", "CN=eve,DC=corp", "MemberSid", "S-1-5-21-1-2-3-1001", "TargetUserName", "Domain Admins")));

                DataTable logs = standIn.RunTables().Tables["users_groups_logs"];

                Assert.Equal(4, logs.Rows.Count);
                Assert.Equal("eve", Row(logs.DataSet, "users_groups_logs", "event_id", "4720")["name"]);
                Assert.Equal("WS1", Row(logs.DataSet, "users_groups_logs", "event_id", "4720")["domain"]);
                Assert.Equal("Helpers", Row(logs.DataSet, "users_groups_logs", "event_id", "4731")["name"]);
                DataRow added = Row(logs.DataSet, "users_groups_logs", "event_id", "4732");
                // When MemberName is "-", the member comes from MemberSid. S-1-1-0 is the
                // well-known SID of Everyone.
                Assert.Equal("Everyone", added["member"]);
                Assert.Equal("Administrators", added["group"]);
                // A member name that is set is kept as written, even when it is a distinguished
                // name.
                Assert.Equal("CN=eve,DC=corp", Row(logs.DataSet, "users_groups_logs", "event_id", "4728")["member"]);
            }
        }

        [Fact]
        public void AppsInfoCollector_LogTables()
        {
            using (StandIn standIn = new StandIn())
            {
                // Only an 1034 event from MsiInstaller counts as an uninstall; the same id from
                // another source is skipped. The tvnserver event's first data item becomes the
                // message.
                standIn.WriteLog("Application",
                    Event(1034, 1, T0, "MsiInstaller", Unnamed("Contoso Tool", "1.0", "1033", "0", "Contoso Ltd", "(NULL)")),
                    Event(1034, 2, T0, "OtherSource", Unnamed("Not an uninstall", "", "", "", "", "")),
                    Event(257, 3, T0, "tvnserver", Unnamed("Authentication passed by 203.0.113.5")));
                // Events 400 and 800 carry tab-indented key=value lines, which are split into
                // columns. Event 600 is written to show that it does not get a row.
                standIn.WriteLog("Windows PowerShell",
                    Event(400, 1, T0, "PowerShell", Unnamed("Available", "None",
                        "\tNewEngineState=Available\r\n\tPreviousEngineState=None\r\n\r\n\tHostName=ConsoleHost\r\n\tHostVersion=5.1\r\n\tHostId=h-1\r\n\tHostApplication=powershell.exe -nop\r\n\tRunspaceId=r-1\r\n")),
                    Event(800, 2, T0, "PowerShell", Unnamed("Get-Date",
                        "\tDetailSequence=1\r\n\tHostName=ConsoleHost\r\n\tHostId=h-1\r\n\tHostApplication=powershell.exe -nop\r\n\tRunspaceId=r-1\r\n\tScriptName=C:\\s.ps1\r\n\tCommandLine=Get-Date\r\n")),
                    Event(600, 3, T0, "PowerShell", Unnamed("Registry", "Started")));
                standIn.WriteLog("System",
                    Event(7034, 1, T0, "Service Control Manager", Named("param1", "Print Spooler", "param2", "1")),
                    Event(7045, 2, T0, "Service Control Manager", Named("ServiceName", "EvilSvc", "ImagePath", @"C:\evil.exe", "ServiceType", "user mode service", "StartType", "auto start", "AccountName", "LocalSystem")),
                    Event(104, 3, T0, "Microsoft-Windows-Eventlog",
                        "<UserData><LogFileCleared xmlns='http://manifests.microsoft.com/win/2004/08/windows/eventlog'><SubjectUserName>alice</SubjectUserName><SubjectDomainName>CORP</SubjectDomainName><Channel>Application</Channel><BackupPath></BackupPath></LogFileCleared></UserData>"));
                standIn.WriteLog("Security",
                    Event(1102, 1, T0, "Microsoft-Windows-Eventlog",
                        "<UserData><LogFileCleared xmlns='http://manifests.microsoft.com/win/2004/08/windows/eventlog'><SubjectUserSid>S-1-5-21-1</SubjectUserSid><SubjectUserName>bob</SubjectUserName><SubjectDomainName>CORP</SubjectDomainName><SubjectLogonId>0x1</SubjectLogonId></LogFileCleared></UserData>"));

                DataSet tables = standIn.RunTables();

                DataRow uninstalled = tables.Tables["apps_yet_uninstalled"].Rows.Cast<DataRow>().Single();
                Assert.Equal("Contoso Tool", uninstalled["app_name"]);
                Assert.Equal("Contoso Ltd", uninstalled["app_publisher"]);
                Assert.Equal("Authentication passed by 203.0.113.5", tables.Tables["tvnserver_logs"].Rows.Cast<DataRow>().Single()["message"]);

                DataRow started = Row(tables, "powershell_logs", "event_id", "400");
                Assert.Equal("Available", started["new_e_state"]);
                Assert.Equal("ConsoleHost", started["host_name"]);
                Assert.Equal("r-1", started["runspace_id"]);
                // For event 800, ScriptName and CommandLine from the key=value block become
                // script_name and command_line.
                DataRow command = Row(tables, "powershell_logs", "event_id", "800");
                Assert.Equal(@"C:\s.ps1", command["script_name"]);
                Assert.Equal("Get-Date", command["command_line"]);
                // Only events 400 and 800 produce rows; event 600 is left out.
                Assert.Equal(2, tables.Tables["powershell_logs"].Rows.Count);

                Assert.Equal("Print Spooler", tables.Tables["service_stop_operations"].Rows.Cast<DataRow>().Single()["param1"]);
                // ImagePath from event 7045 lands in the param2 column of svc_creation_logs.
                Assert.Equal(@"C:\evil.exe", tables.Tables["svc_creation_logs"].Rows.Cast<DataRow>().Single()["param2"]);
                // The System log's 104 and the Security log's 1102 both land in log_clear_logs, in
                // that order. param2 is the subject user. The 1102 event has no Channel element,
                // yet param1 still reads Security.
                DataRow[] cleared = tables.Tables["log_clear_logs"].Rows.Cast<DataRow>().ToArray();
                Assert.Equal(new[] { "Application", "Security" }, cleared.Select(row => row["param1"].ToString()));
                Assert.Equal(new[] { "alice", "bob" }, cleared.Select(row => row["param2"].ToString()));
            }
        }
    }
}
