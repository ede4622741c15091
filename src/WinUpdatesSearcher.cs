/*
 * Adds installed-update data and a patch-status table to the DataSet produced by the wrapped
 * result object. Updates come first from WMI's Win32_QuickFixEngineering class. Then System
 * event-log entries with code 19 supply updates that class did not list. The KB list, the
 * security-update dates and the latest security-update date gathered along the way go into an
 * OsInfo. Each vulnerability checker receives its own new row of the vulnerability_patches table
 * together with that OsInfo, and whatever it returns is added to the table.
 */
using System.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Microsoft.Win32;
using SysVulnCheck.PatchesCheckers;
using System.Diagnostics;

namespace SysVulnCheck
{
    /// <summary>
    /// The fields below are filled during getResultDataSet, and they persist on the instance across
    /// repeated calls.
    /// </summary>
    class WinUpdatesSearcher : ResultObjectDecor
    {
        /// <summary>
        /// Latest install date among updates described as "Security Update". It stays MinValue when
        /// none of their dates parse.
        /// </summary>
        private DateTime last_security_update = DateTime.MinValue;

        //security update-id, date
        private Dictionary<string, DateTime> security_patches = new Dictionary<string, DateTime>();

        public WinUpdatesSearcher(ResultObject resultToBeDecorated) : base(resultToBeDecorated)
        {
        }

        public override DataSet getResultDataSet()
        {
            var dataSet = base.getResultDataSet();

            Trace.WriteLine("collectingWinUpdatesInfo");

            Console.WriteLine("Collecting Windows Updates info...");

            DataTable wUpdateResultsTable = new DataTable("WinUpdates");
            wUpdateResultsTable.Columns.Add("update_id", typeof(string));
            wUpdateResultsTable.Columns.Add("description", typeof(string));
            wUpdateResultsTable.Columns.Add("installed_by", typeof(string));
            wUpdateResultsTable.Columns.Add("installed_on", typeof(DateTime));


            // Every HotFixID and event-log patch id found so far. It is used to skip event entries
            // that were already listed, and it is passed to OsInfo.
            List<string> kbs = new List<string>();

            try
            {
                ManagementObjectSearcher Search = new ManagementObjectSearcher("SELECT * FROM Win32_QuickFixEngineering");
                ManagementObjectCollection Collection = Search.Get();

                // Each update gets up to four passes. k=4 tries M/d/yyyy, 3 tries yyyyMMdd, 2
                // tries a hexadecimal file time, and 1 records the row with no date. A
                // FormatException or ArgumentOutOfRangeException in a pass decrements k. Any
                // successful pass sets k to 0.
                const int numberOfTries = 4;
                DateTime parsedTime = DateTime.MinValue;    // For time January 1, 0001 00:00:00

                foreach (ManagementObject WmiObject in Collection)
                {
                    // Added before any parsing, so an update whose date cannot be read still
                    // appears in kbs.
                    kbs.Add(WmiObject["HotFixID"].ToString());

                    int k = numberOfTries;
                    // Reset for each update so the previous update's date cannot feed the
                    // comparison after the loop.
                    parsedTime = DateTime.MinValue;
                    while (k > 0)
                    {
                        try
                        {
                            if (k == numberOfTries)
                            {
                                //case 1: "5/17/2020" - The "installedon" string in the win32native object is parsed like this in WMI invoke
                                parsedTime = DateTime.ParseExact(WmiObject["InstalledOn"].ToString(), "M/d/yyyy", System.Globalization.CultureInfo.InvariantCulture);

                                string description = WmiObject["Description"].ToString();
                                // splitPCName strips a prefix naming this machine from
                                // InstalledBy.
                                wUpdateResultsTable.Rows.Add(WmiObject["HotFixID"].ToString(), description, splitPCName(WmiObject["InstalledBy"].ToString()), parsedTime);
                                if (description == "Security Update")
                                {
                                    // A repeated HotFixID keeps one entry, with the date read last.
                                    security_patches[WmiObject["HotFixID"].ToString()] = parsedTime;
                                }
                                k = 0;
                            }
                            else if (k == 3)
                            {
                                //case 2: "20200529" - The "installedon" string as it is in the registry keys
                                parsedTime = DateTime.ParseExact(WmiObject["InstalledOn"].ToString(), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);

                                string description = WmiObject["Description"].ToString();
                                wUpdateResultsTable.Rows.Add(WmiObject["HotFixID"].ToString(), description, splitPCName(WmiObject["InstalledBy"].ToString()), parsedTime);
                                if (description == "Security Update")
                                {
                                    security_patches[WmiObject["HotFixID"].ToString()] = parsedTime;
                                }
                                k = 0;
                            }
                            else if (k == 2)
                            {
                                //case 3: "01d629b5813d4000" - file time given as a 16-char hexadecimal string
                                parsedTime = DateTime.FromFileTime(Convert.ToInt64(WmiObject["InstalledOn"].ToString(), 16));

                                string description = WmiObject["Description"].ToString();
                                wUpdateResultsTable.Rows.Add(WmiObject["HotFixID"].ToString(), description, splitPCName(WmiObject["InstalledBy"].ToString()), parsedTime);
                                if (description == "Security Update")
                                {
                                    security_patches[WmiObject["HotFixID"].ToString()] = parsedTime;
                                }
                                k = 0;
                            }
                            else if (k == 1)
                            {
                                //neither of three cases applies (e.g. InstalledOn is "")
                                Trace.WriteLine("ERROR: WinUpdatesSearcher: FormatException: " + WmiObject["InstalledOn"].ToString());
                                string description = WmiObject["Description"].ToString();
                                // Passing null stores DBNull in the date cell. A security update
                                // still gets an entry, dated MinValue.
                                wUpdateResultsTable.Rows.Add(WmiObject["HotFixID"].ToString(), description, splitPCName(WmiObject["InstalledBy"].ToString()), null);
                                if (description == "Security Update")
                                {
                                    security_patches[WmiObject["HotFixID"].ToString()] = DateTime.MinValue;
                                }

                                k = 0;
                            }
                            else
                            {
                                k = 0;
                            }
                        }
                        catch (FormatException)
                        {
                            k--;
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                            k--;
                        }
                    }

                    // parsedTime stays MinValue when every format fails, so an undated update does
                    // not change the date.
                    if (DateTime.Compare(parsedTime, last_security_update) > 0 && WmiObject["Description"].ToString() == "Security Update")
                    {
                        last_security_update = parsedTime;
                    }
                }
            }
            catch (Exception e)
            {
                // Any other exception ends the loop for the remaining updates. Rows already added
                // stay in the table.
                Trace.WriteLine("ERROR: WinUpdatesSearcher: " + e.GetType().Name + ": " + e.Message + "\r\n" + e.StackTrace);
            }

            //updates 939769 and 2862152 and in general others that have no record in the managementobject result
            //need to be parsed from event logs (19-success, 20-fail) as described here: 
            //https://docs.microsoft.com/en-us/windows-server/deployment/windows-deployment-scenarios-and-tools
            try
            {
                ManagementObjectSearcher SearchQuery = new ManagementObjectSearcher("SELECT * FROM Win32_NTLogEvent Where Logfile = 'System' and EventCode = 19");
                ManagementObjectCollection SearchResults = SearchQuery.Get();
                foreach (ManagementObject WmiObject in SearchResults)
                {
                    // The last space-separated word of the message is taken as the patch id. It is
                    // used only if it starts with "(" and is longer than two characters, and then
                    // its first and last characters are stripped.
                    string[] split_msg = WmiObject["Message"].ToString().Split(' ');

                    if (split_msg.Length > 0)
                    {
                        string patch_id = split_msg[split_msg.Length - 1];

                        if (patch_id.StartsWith("(") && patch_id.Length > 2)
                        {
                            //(KB123456) to KB123456
                            patch_id = patch_id.Substring(1, patch_id.Length - 2);

                            if (!kbs.Contains(patch_id))
                            {
                                //if patch is found in the event logs which was not found by previous search
                                kbs.Add(patch_id);

                                // TimeWritten is a WMI datetime string. Only the part before the
                                // dot is parsed, so the offset suffix is ignored. These rows have
                                // an empty description, so they never reach security_patches or
                                // last_security_update.
                                DateTime parsedTime = DateTime.ParseExact(WmiObject["TimeWritten"].ToString().Split('.')[0], "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);

                                wUpdateResultsTable.Rows.Add(patch_id, "", WmiObject["User"].ToString(), parsedTime);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failures in this pass go to the console rather than the trace. Rows added before
                // the failure are kept.
                Console.WriteLine("ERROR: WinUpdatesSearcher (SELECT Win32_NTLogEvent): " + e.GetType().Name + ": " + e.Message + "\r\n" + e.StackTrace);
            }

            dataSet.Tables.Add(wUpdateResultsTable);

            // NewRow below gives each checker a row with this schema, but the row is not part of
            // the table until the checker's result is added.
            DataTable resultsTable = new DataTable("vulnerability_patches");
            resultsTable.Columns.Add("name", typeof(string));
            resultsTable.Columns.Add("codename", typeof(string));
            resultsTable.Columns.Add("security_bulletin", typeof(string));
            resultsTable.Columns.Add("affected_file", typeof(string));
            resultsTable.Columns.Add("detected_ver", typeof(string));
            resultsTable.Columns.Add("expected_ver", typeof(string));
            resultsTable.Columns.Add("patched", typeof(string));
            resultsTable.Columns.Add("applicable", typeof(string));
            resultsTable.Columns.Add("debug1", typeof(string));

            //vulnerablity checkers operate over system info structure
            OsInfo os_info = new OsInfo(
                Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "productName", "").ToString(),
                Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber", "").ToString(),
                Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseId", "").ToString(),
                kbs, security_patches, last_security_update
            );

            // Checkers run in array order, and the value each one returns is added as one row of
            // resultsTable.
            VulnChecker[] ms_patch_checkers = { new MS08_067_Checker(resultsTable.NewRow(), os_info),
                                                new MS08_068_Checker(resultsTable.NewRow(), os_info),
                                                new MS09_001_Checker(resultsTable.NewRow(), os_info),
                                                new MS16_032_Checker(resultsTable.NewRow(), os_info),
                                                new EternalBlueChecker(resultsTable.NewRow(), os_info),
                                                new BlueKeepChecker(resultsTable.NewRow(), os_info),
                                                new DejaBlueChecker(resultsTable.NewRow(), os_info),
                                                new CurveBallChecker(resultsTable.NewRow(), os_info),
                                                new EternalDarknessChecker(resultsTable.NewRow(), os_info),
                                                new SIGRedChecker(resultsTable.NewRow(), os_info),
                                                new ZerologonChecker(resultsTable.NewRow(), os_info),
                                                new BadNeighborChecker(resultsTable.NewRow(), os_info),
                                                new CVE_2021_26855_checker(resultsTable.NewRow(), os_info),
                                                new CVE_2021_26857_checker(resultsTable.NewRow(), os_info),
                                                new CVE_2021_26858_checker(resultsTable.NewRow(), os_info),
                                                new CVE_2021_27065_checker(resultsTable.NewRow(), os_info),
                                                new CVE_2021_31166_checker(resultsTable.NewRow(), os_info),
                                                new CVE_2021_34527_checker(resultsTable.NewRow(), os_info),
                                                new CVE_2021_31207_checker(resultsTable.NewRow(), os_info)


            };
            foreach (var checker in ms_patch_checkers)
            {
                resultsTable.Rows.Add(checker.checkForVulnerability());
            }



            dataSet.Tables.Add(resultsTable);

            return dataSet;
        }

        /// <summary>
        /// Example: on machine PC1, "PC1\admin" and "pc1\admin" both become "admin". "CORP\admin",
        /// and any string without exactly one backslash, are returned unchanged.
        /// </summary>
        private string splitPCName(string user)
        {
            string[] split = user.Split('\\');

            if (split.Length == 2 && string.Equals(split[0], Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                return split[1];
            }

            return user;
        }

        /// <summary>
        /// Appends this class name to the inner object's description, so the chain builds a
        /// comma-separated list.
        /// </summary>
        public override string getDescription()
        {
            return (base.getDescription() + ", " + typeof(WinUpdatesSearcher).Name);
        }

    }
}
