/*
 * Extends a decorated result with installed-software and event-log tables. The base DataSet is
 * built first, then getResultDataSet appends one table per category. Registry reads cover
 * browsers, mail clients and non-Microsoft uninstall entries. Event-log lists come from
 * LogRetriever with different builders and are cached in fields. Call order matters:
 * getTvnServerLogs reads app_logs, which getUninstalledYet fills, and the three system-log tables
 * read sys_logs, which getSysLogs fills. Most steps catch and trace their own exceptions, so one
 * failing source does not discard the rest of the result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Win32;
using SysVulnCheck.EvtLogBuilders;

namespace SysVulnCheck.Decorators
{
    /// <summary>
    /// Adds a table of installed browsers and mail clients, non-Microsoft applications, uninstall
    /// events, PowerShell events, service stop, log-clear and service-creation events, and tvnserver
    /// events 257 and 258 to the decorated result's DataSet.
    /// </summary>
    class AppsInfoCollector : ResultObjectDecor
    {
        /// <summary>
        /// Application-log entries set by getApplLogs inside getUninstalledYet and read again by
        /// getTvnServerLogs; null until that call has run.
        /// </summary>
        private List<EvtLog> app_logs;
        /// <summary>
        /// System-log entries set by getSysLogs; getServStopOperations, getLogClearLogs and
        /// getSvcCreationLogs all read it and need getSysLogs to have run first.
        /// </summary>
        private List<EvtLog> sys_logs;
        /// <summary>
        /// Entries from Logs1102Builder, filled inside getLogClearLogs just before they are copied
        /// into its table.
        /// </summary>
        private List<EvtLog> logs_1102;
        /// <summary>
        /// Entries from the LogPowerShell builder, filled by collectPowerShellLogs at the start of
        /// getPowerShellLogs.
        /// </summary>
        private List<EvtLog> pws_logs;

        public AppsInfoCollector(ResultObject resultToBeDecorated)
            : base(resultToBeDecorated)
        {
        }

        public override DataSet getResultDataSet()
        {
            DataSet resultSet;
            // The wrapped object's tables come first, and this class only appends to that same
            // DataSet.
            resultSet = base.getResultDataSet();
            System.Diagnostics.Trace.WriteLine("collectingAppsInfo");
            Console.WriteLine("Collecting installed applications info...");

            DataTable apps_info = new DataTable("AppsInfo");
            apps_info.Columns.Add("browsers", typeof(string));
            apps_info.Columns.Add("mail_clients", typeof(string));
            // Empty defaults, so the single AppsInfo row is still added when either registry read
            // throws.
            string browsers = String.Empty;
            string mail_clients = String.Empty;
            try
            {
                browsers = getInstalledBrowsers();
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("ERROR: AppsInfoCollector: getInstalledBrowsers: " + e.GetType().Name + ": " + e.Message);
            }
            try
            {
                mail_clients = getInstalledMailClients();
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("ERROR: AppsInfoCollector: getInstalledMailClients: " + e.GetType().Name + ": " + e.Message);
            }
            apps_info.Rows.Add(browsers, mail_clients);

            resultSet.Tables.Add(apps_info);
            resultSet.Tables.Add(getAppsNoMS());
            resultSet.Tables.Add(getUninstalledYet());
            resultSet.Tables.Add(getPowerShellLogs());

            // Fills sys_logs before the three tables that read it; moving this call below them
            // would leave sys_logs null when they iterate it.
            getSysLogs();

            // Only this table build is wrapped here; on an exception its table is left out and the
            // remaining tables are still added.
            try
            {
                resultSet.Tables.Add(getServStopOperations());
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("ERROR: AppsInfoCollector: getServStopOperations: " + e.GetType().Name + ": " + e.Message);
            }
            resultSet.Tables.Add(getLogClearLogs());
            resultSet.Tables.Add(getSvcCreationLogs());
            // Reads app_logs, so it relies on getUninstalledYet having run earlier in this method.
            resultSet.Tables.Add(getTvnServerLogs());

            return resultSet;
        }

        /// <summary>
        /// Lists browser names from the StartMenuInternet client key, preferring the WOW6432Node
        /// view and falling back to the native path when that key is absent. Each subkey
        /// contributes its default value followed by ", ", so two subkeys give "A, B, ", and a
        /// subkey without a default value adds only ", ".
        /// </summary>
        private string getInstalledBrowsers()
        {
            string result = String.Empty;
            RegistryKey soft = Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\Clients\\StartMenuInternet");
            if (soft == null)
                soft = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Clients\\StartMenuInternet");
            foreach (string subKeyName in soft.GetSubKeyNames())
            {
                RegistryKey regKey = soft.OpenSubKey(subKeyName);
                result += regKey.GetValue(null)?.ToString() + ", ";
                regKey.Close();
            }
            soft.Close();

            return result;
        }
        /// <summary>
        /// Returns the subkey names under Clients\Mail, each followed by ", ", or an empty string
        /// when the key does not exist. "Hotmail" and "Windows Mail" are skipped by exact,
        /// case-sensitive match, so subkeys Hotmail, Outlook and Thunderbird give "Outlook,
        /// Thunderbird, ".
        /// </summary>
        private string getInstalledMailClients()
        {
            string result = string.Empty;
            RegistryKey soft = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Clients\\Mail");
            if (soft == null) return "";
            string[] subkeys = soft.GetSubKeyNames();
            for (int i = 0; i < subkeys.Length; ++i)
            {
                if (subkeys[i] == "Hotmail" || subkeys[i] == "Windows Mail")
                    continue;

                result += subkeys[i] + ", ";
            }

            soft.Close();

            return result;
        }

        /// <summary>
        /// Builds one table from both the native and the Wow6432Node uninstall keys. Each read has
        /// its own try, so rows gathered from the first key survive a failure on the second.
        /// </summary>
        private DataTable getAppsNoMS()
        {
            DataTable allApps = new DataTable("AppsNoMS");

            allApps.Columns.Add("app_name", typeof(string));
            allApps.Columns.Add("app_publisher", typeof(string));
            allApps.Columns.Add("app_install_date", typeof(DateTime));
            allApps.Columns.Add("display_version", typeof(string));

            try
            {
                getAppsNoMS_reg(allApps, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("ERROR: AppsInfoCollector: getAppsNoMS_reg: " + e.GetType().Name + ": " + e.Message + "\r\n" + e.StackTrace);
            }
            try
            {
                getAppsNoMS_reg(allApps, @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall");
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("ERROR: AppsInfoCollector: getAppsNoMS_reg (64-bit): " + e.GetType().Name + ": " + e.Message + "\r\n" + e.StackTrace);
            }

            return allApps;
        }
        /// <summary>
        /// Adds one row per uninstall subkey that has a DisplayName or Publisher and whose
        /// publisher does not contain "microsoft" in any letter case. Missing values become empty
        /// strings, so an entry with only a DisplayName is kept with an empty publisher.
        /// </summary>
        private void getAppsNoMS_reg(
                DataTable table,
                string key_name
            )
        {
            RegistryKey root = Registry.LocalMachine.OpenSubKey(key_name);

            foreach (string subKeyName in root.GetSubKeyNames())
            {
                RegistryKey regKey = root.OpenSubKey(subKeyName);
                if (regKey.GetValue("DisplayName") != null || regKey.GetValue("Publisher") != null)
                {
                    string name;
                    if (regKey.GetValue("DisplayName") == null)
                    {
                        name = String.Empty;
                    }
                    else
                    {
                        name = regKey.GetValue("DisplayName").ToString();
                        // Registry strings can carry embedded NULs; text from the first NUL onward
                        // is dropped, so "Tool\0xyz" becomes "Tool".
                        if (name.Contains("\0"))
                            name = name.Substring(0, name.IndexOf("\0"));

                    }

                    string publisher;
                    if (regKey.GetValue("Publisher") == null)
                    {
                        publisher = string.Empty;
                    }
                    else
                    {
                        publisher = regKey.GetValue("Publisher").ToString();
                        if (publisher.Contains("\0"))
                            publisher = publisher.Substring(0, publisher.IndexOf("\0"));

                    }

                    string ver;
                    if (regKey.GetValue("DisplayVersion") == null)
                    {
                        ver = string.Empty;
                    }
                    else
                    {
                        ver = regKey.GetValue("DisplayVersion").ToString();
                        if (ver.Contains("\0"))
                            ver = ver.Substring(0, ver.IndexOf("\0"));

                    }


                    // The app_install_date column gets this key's last-write time from
                    // RegQuery.lastWriteTime, not an install-date value read from the entry.
                    DateTime lastWriteTime = RegQuery.lastWriteTime(@"HKEY_LOCAL_MACHINE\" + key_name + @"\" + subKeyName);

                    if (!publisher.ToLower().Contains("microsoft"))
                    {
                        table.Rows.Add(name, publisher, lastWriteTime, ver);
                    }
                    else if (name.ToLower().Contains("microsoft sql server"))
                    {
                        // Microsoft-published entries get no row, but those whose name contains
                        // "microsoft sql server" in any case are recorded by name in
                        // necessaryApps.
                        necessaryApps.Add(name);
                    }
                }
                regKey.Close();
            }
            root.Close();
        }

        /// <summary>
        /// The four log helpers share one pattern: assign a builder to a fresh LogRetriever, call
        /// constructLogList, then store getEvtLogLst in a field. The builder alone decides which
        /// entries come back.
        /// </summary>
        private void getApplLogs()
        {
            LogRetriever logRetriever = new LogRetriever();
            logRetriever.evtLogBuilder = new LogsApplBuilder();
            logRetriever.constructLogList();
            app_logs = logRetriever.getEvtLogLst();
        }
        private void getSysLogs()
        {
            LogRetriever logRetriever = new LogRetriever();
            logRetriever.evtLogBuilder = new LogsSysBuilder();
            logRetriever.constructLogList();
            sys_logs = logRetriever.getEvtLogLst();
        }
        private void get1102Logs()
        {
            LogRetriever logRetriever = new LogRetriever();
            logRetriever.evtLogBuilder = new Logs1102Builder();
            logRetriever.constructLogList();
            logs_1102 = logRetriever.getEvtLogLst();
        }

        private void collectPowerShellLogs()
        {
            LogRetriever logRetriever = new LogRetriever();
            logRetriever.evtLogBuilder = new LogPowerShell();
            logRetriever.constructLogList();
            pws_logs = logRetriever.getEvtLogLst();
        }

        /// <summary>
        /// Calls getApplLogs first, so besides building its own table it leaves app_logs filled for
        /// getTvnServerLogs. Only entries with event ID 1034 or 1035 become rows.
        /// </summary>
        private DataTable getUninstalledYet()
        {
            getApplLogs();

            DataTable uninstalled = new DataTable("apps_yet_uninstalled");

            uninstalled.Columns.Add("app_name", typeof(string));
            uninstalled.Columns.Add("app_publisher", typeof(string));
            uninstalled.Columns.Add("app_uninstall_date", typeof(DateTime));
            uninstalled.Columns.Add("event_id", typeof(Int32));

            foreach (EvtLog el in app_logs)
            {
                if (el.event_id == 1034 || el.event_id == 1035)
                {
                    uninstalled.Rows.Add(el.app_name, el.app_publisher, el.log_time, el.event_id);
                }
            }

            return uninstalled;
        }

        /// <summary>
        /// Copies system-log entries whose event ID is any of the seven listed, passing param1 to
        /// param5 through unchanged; it throws if sys_logs was never filled.
        /// </summary>
        private DataTable getServStopOperations()
        {
            DataTable logs = new DataTable("service_stop_operations");

            logs.Columns.Add("event_id", typeof(Int32));
            logs.Columns.Add("date", typeof(DateTime));
            logs.Columns.Add("param1", typeof(string));
            logs.Columns.Add("param2", typeof(string));
            logs.Columns.Add("param3", typeof(string));
            logs.Columns.Add("param4", typeof(string));
            logs.Columns.Add("param5", typeof(string));

            foreach (EvtLog el in sys_logs)
            {
                if (el.event_id == 7023 || el.event_id == 7024 ||
                    el.event_id == 7031 || el.event_id == 7032 ||
                    el.event_id == 7034 || el.event_id == 7043 ||
                    el.event_id == 7040)
                {
                    logs.Rows.Add(el.event_id, el.log_time, el.param1, el.param2, el.param3, el.param4, el.param5);
                }
            }

            return logs;
        }
        /// <summary>
        /// Merges two sources into one table: system-log entries with ID 104 come first, then every
        /// entry the 1102 builder returns, with no further ID check on the latter.
        /// </summary>
        private DataTable getLogClearLogs()
        {
            DataTable logs = new DataTable("log_clear_logs");

            logs.Columns.Add("event_id", typeof(Int32));
            logs.Columns.Add("date", typeof(DateTime));
            logs.Columns.Add("param1", typeof(string));
            logs.Columns.Add("param2", typeof(string));
            logs.Columns.Add("param3", typeof(string));
            logs.Columns.Add("param4", typeof(string));
            logs.Columns.Add("param5", typeof(string));

            foreach (EvtLog el in sys_logs)
            {
                if (el.event_id == 104)
                {
                    logs.Rows.Add(el.event_id, el.log_time, el.param1, el.param2, el.param3, el.param4, el.param5);
                }
            }
            // Fetched here rather than in getResultDataSet, so logs_1102 is only filled once this
            // method runs.
            get1102Logs();
            foreach (EvtLog el in logs_1102)
            {
                logs.Rows.Add(el.event_id, el.log_time, el.param1, el.param2, el.param3, el.param4, el.param5);
            }

            return logs;
        }
        /// <summary>
        /// Keeps only event 7045 from sys_logs, using the same column layout as the other
        /// system-log tables.
        /// </summary>
        private DataTable getSvcCreationLogs()
        {
            DataTable logs = new DataTable("svc_creation_logs");

            logs.Columns.Add("event_id", typeof(Int32));
            logs.Columns.Add("date", typeof(DateTime));
            logs.Columns.Add("param1", typeof(string));
            logs.Columns.Add("param2", typeof(string));
            logs.Columns.Add("param3", typeof(string));
            logs.Columns.Add("param4", typeof(string));
            logs.Columns.Add("param5", typeof(string));

            foreach (EvtLog el in sys_logs)
            {
                if (el.event_id == 7045)
                {
                    logs.Rows.Add(el.event_id, el.log_time, el.param1, el.param2, el.param3, el.param4, el.param5);
                }
            }

            return logs;
        }

        /// <summary>
        /// Keeps IDs 257 and 258 from app_logs; each entry's app_name value goes into the message
        /// column.
        /// </summary>
        private DataTable getTvnServerLogs()
        {
            DataTable logs = new DataTable("tvnserver_logs");

            logs.Columns.Add("event_id", typeof(Int32));
            logs.Columns.Add("event_record_id", typeof(Int32));
            logs.Columns.Add("message", typeof(string));
            logs.Columns.Add("log_time", typeof(DateTime));
            
            foreach (EvtLog el in app_logs)
            {
                if (el.event_id == 257 || el.event_id == 258)
                {
                    logs.Rows.Add(el.event_id, el.event_record_id, el.app_name, el.log_time);
                }
            }

            return logs;
        }

        /// <summary>
        /// Collects the PowerShell entries first, then maps their parameters by event ID.
        /// </summary>
        private DataTable getPowerShellLogs()
        {
            collectPowerShellLogs();
            DataTable logs = new DataTable("powershell_logs");

            logs.Columns.Add("event_id", typeof(Int32));
            logs.Columns.Add("event_record_id", typeof(Int32));
            logs.Columns.Add("new_e_state", typeof(string));
            logs.Columns.Add("prev_e_state", typeof(string));
            logs.Columns.Add("host_name", typeof(string));
            logs.Columns.Add("host_application", typeof(string));
            logs.Columns.Add("host_id", typeof(string));
            logs.Columns.Add("runspace_id", typeof(string));
            logs.Columns.Add("script_name", typeof(string));
            logs.Columns.Add("command_line", typeof(string));
            logs.Columns.Add("log_time", typeof(DateTime));

            foreach (EvtLog el in pws_logs)
            {
                // For event 800, param1 and param2 fill script_name and command_line, param3 to
                // param6 fill host_name through runspace_id, and both state columns are empty. Any
                // other ID maps param1 to param6 in order into new_e_state through runspace_id and
                // leaves script_name and command_line empty.
                if (el.event_id == 800)
                {
                    logs.Rows.Add(el.event_id, el.event_record_id, "", "", el.param3, el.param4, el.param5, el.param6, el.param1, el.param2, el.log_time);
                }
                else
                {
                    logs.Rows.Add(el.event_id, el.event_record_id, el.param1, el.param2, el.param3, el.param4, el.param5, el.param6, "", "", el.log_time);
                }
            }

            return logs;
        }
        /// <summary>
        /// Appends this decorator's name to the chain's description, so "X" becomes "X,
        /// AppsInfoCollector".
        /// </summary>
        public override String getDescription()
        {
            return base.getDescription() + ", AppsInfoCollector";
        }
    }
}
