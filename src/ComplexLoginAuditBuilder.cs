/*
 * Turns a list of Windows Security logon events into grouped lists and six statistics tables
 * stored on the inherited _loginAudit object. The build methods run as a pipeline.
 * buildLocalLoginList and buildTheRestLogsList split the input by whether the source is the local
 * host, and each later builder reads lists that earlier steps stored, so it must run after them.
 * Along the way the methods fill shared state: _l_users, the per-user success and failure
 * counters, and rem_fail_ip_sum, which buildStatsTable1 and buildStatsTable6 turn into rows.
 * getAttemptChains groups failed attempts into chains, and addIfNotDuplicate thins out repeated
 * successes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Diagnostics;

namespace SysVulnCheck
{
    class ComplexLoginAuditBuilder : LoginAuditBuilder
    {
        /// <summary>
        /// Source events in their given order; the chain and duplicate checks compare neighbouring
        /// entries, so that order matters.
        /// </summary>
        private List<EvtLog> _logs_462x;
        /// <summary>
        /// Minimum chain length for a chain to get a row in stats tables 2 and 3; with 5, for
        /// example, a chain of 4 failures is left out.
        /// </summary>
        private int _b_force_th;
        /// <summary>
        /// Gap limit in seconds, exclusive, between two neighbouring failures of one chain; see
        /// chainTimeDiffOk.
        /// </summary>
        private int _log_fail_chain_th;
        /// <summary>
        /// Distinct domain_user values in first-seen order; they become the rows of stats table 1,
        /// so a user added after buildStatsTable1 has run never gets a row.
        /// </summary>
        private List<string> _l_users;
        /// <summary>
        /// These four hold per-user counts of local successes after duplicate removal, local
        /// failures, remote successes after duplicate removal, and remote failures; fillTable1
        /// copies them into columns 9 to 12.
        /// </summary>
        private Dictionary<string, int> local_ok_count;
        private Dictionary<string, int> local_fail_count;
        private Dictionary<string, int> rem_ok_count;
        private Dictionary<string, int> rem_fail_count;
        /// <summary>
        /// Failed remote attempts counted per source_ip; buildSSH4625List fills it and
        /// buildStatsTable6 reads it.
        /// </summary>
        private Dictionary<string, int> rem_fail_ip_sum;

        public ComplexLoginAuditBuilder(List<EvtLog> logs_462x, int b_force_th, int log_fail_chain_th)
        {
            _logs_462x = logs_462x;
            _b_force_th = b_force_th;
            _log_fail_chain_th = log_fail_chain_th;
            _l_users = new List<string>();
            local_ok_count = new Dictionary<string, int>();
            local_fail_count = new Dictionary<string, int>();
            rem_ok_count = new Dictionary<string, int>();
            rem_fail_count = new Dictionary<string, int>();
            rem_fail_ip_sum = new Dictionary<string, int>();
            Trace.WriteLine("ComplexLoginAuditBuilder Object Created");
        }

        /// <summary>
        /// Keeps the events whose IP hasLocalHostIp accepts, whatever their event ID, and records
        /// each one's user; buildLocal4625List and buildLocal4624List read this list, so this runs
        /// first.
        /// </summary>
        public override void buildLocalLoginList()
        {
            List<EvtLog> tempEvtLogs = new List<EvtLog>();

            foreach (EvtLog e in _logs_462x)
            {
                if (e.hasLocalHostIp())
                {
                    tempEvtLogs.Add(e);
                    add_l_user(e.domain_user);
                }
            }
            _loginAudit.local_login_logs = tempEvtLogs;
            Trace.WriteLine("buildLocalLoginList");
        }

        /// <summary>
        /// Takes the failures (4625) from the local list and counts every one per user, with no
        /// duplicate removal.
        /// </summary>
        public override void buildLocal4625List()
        {
            List<EvtLog> tempEvtLogs = new List<EvtLog>();

            foreach (EvtLog e in _loginAudit.local_login_logs)
            {
                if (e.event_id == 4625)
                {
                    tempEvtLogs.Add(e);
                    if (!local_fail_count.ContainsKey(e.domain_user))
                    {
                        local_fail_count.Add(e.domain_user, 1);
                    }
                    else
                    {
                        local_fail_count[e.domain_user] += 1;
                    }
                }
            }

            _loginAudit.local_4625_logs = tempEvtLogs;
            Trace.WriteLine("buildLocal4625List");
        }

        /// <summary>
        /// Takes the successes (4624) from the local list; addIfNotDuplicate drops an event that
        /// repeats the last kept one, and only kept events raise local_ok_count.
        /// </summary>
        public override void buildLocal4624List()
        {
            List<EvtLog> tempEvtLogs = new List<EvtLog>();

            foreach (EvtLog e in _loginAudit.local_login_logs)
            {
                if (e.event_id == 4624)
                {
                    if (addIfNotDuplicate(e, tempEvtLogs))
                    {
                        if (!local_ok_count.ContainsKey(e.domain_user))
                        {
                            local_ok_count.Add(e.domain_user, 1);
                        }
                        else
                        {
                            local_ok_count[e.domain_user] += 1;
                        }
                    }
                }
            }

            _loginAudit.local_4624_logs = tempEvtLogs;
            Trace.WriteLine("buildLocal4624List");
        }

        /// <summary>
        /// Keeps the non-local events other than logoffs (4634 and 4647) in input order, so
        /// failures and successes stay interleaved; getAttemptChains relies on that to end a chain
        /// at a success.
        /// </summary>
        public override void buildTheRestLogsList()
        {
            List<EvtLog> tempEvtLogs = new List<EvtLog>();

            foreach (EvtLog e in _logs_462x)
            {
                if (!e.hasLocalHostIp() && e.event_id != 4634 && e.event_id != 4647)
                {
                    tempEvtLogs.Add(e);
                }
            }

            _loginAudit.the_rest_logs = tempEvtLogs;
            Trace.WriteLine("buildTheRestLogsList");
        }

        /// <summary>
        /// Groups the non-local failures into chains by source_ip: neighbouring 4625 events from
        /// one IP, each less than _log_fail_chain_th seconds after the one before, form one
        /// RdpConnLog. Logon type is not checked, so every non-local failure lands in some chain.
        /// </summary>
        public override void buildRdp4625List()
        {
            List<RdpConnLog> tempRdpConnLogLst = new List<RdpConnLog>();
            List<List<EvtLog>> attempt_chains = getAttemptChains(_loginAudit.the_rest_logs, "source_ip");

            foreach (List<EvtLog> lst in attempt_chains)
            {
                tempRdpConnLogLst.Add(new RdpConnLog(lst));
            }

            _loginAudit.rdp_4625_logs = tempRdpConnLogLst;
            Trace.WriteLine("buildRdp4625List");
        }

        /// <summary>
        /// Flattens the failure chains back into one list and counts each event per user into
        /// rem_fail_count; must run after buildRdp4625List.
        /// </summary>
        public override void buildRdp4625_d_List()
        {
            List<EvtLog> tempEvtLogs = new List<EvtLog>();

            foreach (RdpConnLog log in _loginAudit.rdp_4625_logs)
            {
                foreach (EvtLog evt in log.logs_462x)
                {
                    tempEvtLogs.Add(evt);
                    if (!rem_fail_count.ContainsKey(evt.domain_user))
                    {
                        rem_fail_count.Add(evt.domain_user, 1);
                    }
                    else
                    {
                        rem_fail_count[evt.domain_user] += 1;
                    }
                }
            }
            _loginAudit.rdp_4625_logs_d = tempEvtLogs;
            Trace.WriteLine("buildRdp4625_d_List");
        }

        /// <summary>
        /// Builds one group per remote success (4624): logon type 10, or type 7, 8 or 11 with
        /// isSomeRemoteIp true, or type 3 with isSomeRemoteIp true. Each group becomes an
        /// RdpConnLog.
        /// </summary>
        public override void buildRdp4624List()
        {
            List<EvtLog> src_list = _loginAudit.the_rest_logs;
            List<List<EvtLog>> logs = new List<List<EvtLog>>();
            List<EvtLog> tempLogs;
            List<RdpConnLog> tempRdpConnLogLst = new List<RdpConnLog>();
            List<int> logon_type_lst = new List<int>() { 7, 8, 11 };

            for (int i = 0; i < src_list.Count; i++)
            {
                if (src_list[i].event_id == 4624)
                {
                    // Logon type 10 is RemoteInteractive in Windows logon events and is taken
                    // whatever the IP.
                    if (src_list[i].logon_type == 10 || ((logon_type_lst.Contains(src_list[i].logon_type)) && src_list[i].isSomeRemoteIp()))
                    {
                        tempLogs = new List<EvtLog>();
                        tempLogs.Add(src_list[i]);
                        add_l_user(src_list[i].domain_user);
                        // check if there's 462x LogType:3 = RDP events before index
                        if (i >= 2)
                        {
                            // Two type-3 successes from the same workstation_name right before the
                            // event are prepended; Insert(0) of i-1 and then i-2 leaves the group
                            // ordered i-2, i-1, i.
                            if (src_list[i - 1].logon_type == 3 && src_list[i - 2].logon_type == 3 &&
                                src_list[i - 1].workstation_name == src_list[i - 2].workstation_name &&
                                src_list[i - 1].event_id == 4624 && src_list[i - 2].event_id == 4624)
                            {
                                tempLogs.Insert(0, src_list[i - 1]);
                                tempLogs.Insert(0, src_list[i - 2]);
                            }
                        } else if (i >= 1)
                        {
                            // Reached only when i is 1, because any i of 2 or more takes the
                            // branch above even when its test fails; a single preceding type-3
                            // success is then prepended.
                            if (src_list[i - 1].logon_type == 3 && src_list[i - 1].event_id == 4624)
                            {
                                tempLogs.Insert(0, src_list[i - 1]);
                            }
                        }
                        logs.Add(tempLogs);
                    }
                    // A type-3 success from a remote IP forms a group of its own; since it can
                    // also be prepended to a later group, one event can sit in two groups.
                    if (src_list[i].logon_type == 3 && src_list[i].isSomeRemoteIp())
                    {
                        tempLogs = new List<EvtLog>();
                        tempLogs.Add(src_list[i]);
                        add_l_user(src_list[i].domain_user);
                        logs.Add(tempLogs);
                    }
                }
            }

            foreach (List<EvtLog> log_lst in logs)
            {
                tempRdpConnLogLst.Add(new RdpConnLog(log_lst));
            }

            _loginAudit.rdp_4624_logs = tempRdpConnLogLst;
            Trace.WriteLine("buildRdp4624List");
        }

        /// <summary>
        /// Flattens the success groups and keeps events of type 10, or of type 3, 7, 8 or 11 with
        /// isSomeRemoteIp true, which drops prepended type-3 events from non-remote IPs. Duplicates
        /// are checked against the last kept entry, and only kept events raise rem_ok_count.
        /// </summary>
        public override void buildRdp4624_d_List()
        {
            List<int> logon_type_lst = new List<int>() { 3, 7, 8, 11 };

            _loginAudit.rdp_4624_logs_d = new List<EvtLog>();

            foreach (RdpConnLog log in _loginAudit.rdp_4624_logs)
            {
                foreach (EvtLog evt in log.logs_462x)
                {
                    if (evt.logon_type == 10 || ((logon_type_lst.Contains(evt.logon_type)) && evt.isSomeRemoteIp()))
                    {
                        if (addIfNotDuplicate(evt, _loginAudit.rdp_4624_logs_d))
                        {
                            if (!rem_ok_count.ContainsKey(evt.domain_user))
                            {
                                rem_ok_count.Add(evt.domain_user, 1);
                            }
                            else
                            {
                                rem_ok_count[evt.domain_user] += 1;
                            }
                        }
                    }
                }
            }
            Trace.WriteLine("buildRdp4624_d_List");
        }

        /// <summary>
        /// Collects failures of logon type 8 whose process_name ends with sshd.exe
        /// (case-sensitive). In the same pass it counts per source_ip every failure with
        /// isSomeRemoteIp true that passes the IP filter below.
        /// </summary>
        public override void buildSSH4625List()
        {
            List<EvtLog> tempEvtLogs = new List<EvtLog>();

            foreach (EvtLog e in _loginAudit.the_rest_logs)
            {
                if (e.event_id == 4625 && e.logon_type == 8 && e.process_name.EndsWith(@"sshd.exe"))
                {
                    tempEvtLogs.Add(e);
                }
                if (e.event_id == 4625 && e.isSomeRemoteIp())
                {
                    // The source counts when isSomeReservedIp is false and the address is either
                    // IPv6 or not private.
                    if ((e.isIPv6() && !e.isSomeReservedIp()) || (!e.isPrivateIP() && !e.isSomeReservedIp()))
                    {
                        if (!rem_fail_ip_sum.ContainsKey(e.source_ip))
                        {
                            rem_fail_ip_sum.Add(e.source_ip, 1);
                        }
                        else
                        {
                            rem_fail_ip_sum[e.source_ip] += 1;
                        }
                    }
                }
            }
            _loginAudit.ssh_4625_logs_d = tempEvtLogs;
            Trace.WriteLine("buildSSH4625_d_List");
        }

        /// <summary>
        /// Collects failures of logon type 8 whose process_name ends with svchost.exe; no IP filter
        /// is applied and nothing is counted.
        /// </summary>
        public override void buildFTP4625List()
        {
            List<EvtLog> tempEvtLogs = new List<EvtLog>();

            foreach (EvtLog e in _loginAudit.the_rest_logs)
            {
                if (e.event_id == 4625 && e.logon_type == 8 && e.process_name.EndsWith(@"svchost.exe"))
                {
                    tempEvtLogs.Add(e);
                }
            }
            _loginAudit.ftp_4625_logs_d = tempEvtLogs;
            Trace.WriteLine("buildFTP4625_d_List");
        }

        /// <summary>
        /// Builds one row per user in _l_users with empty dates and zero counts, then fills first
        /// and last times from four lists into the column pairs 1-2, 3-4, 5-6 and 7-8. Run it after
        /// every step that adds users, including the getAttemptChains calls.
        /// </summary>
        public override void buildStatsTable1()
        {
            DataTable table = new DataTable("UserLoginStatistics");
            table.Columns.Add("user", typeof(String));
            table.Columns.Add("local_successful_first", typeof(DateTime));
            table.Columns.Add("local_successful_last", typeof(DateTime));
            table.Columns.Add("local_failed_first", typeof(DateTime));
            table.Columns.Add("local_failed_last", typeof(DateTime));
            table.Columns.Add("remote_successful_first", typeof(DateTime));
            table.Columns.Add("remote_successful_last", typeof(DateTime));
            table.Columns.Add("remote_failed_first", typeof(DateTime));
            table.Columns.Add("remote_failed_last", typeof(DateTime));
            table.Columns.Add("local_successful_count", typeof(int));
            table.Columns.Add("local_failed_count", typeof(int));
            table.Columns.Add("remote_successful_count", typeof(int));
            table.Columns.Add("remote_failed_count", typeof(int));

            foreach (string user in _l_users)
            {
                // Nulls in the DateTime columns become DBNull, so a user with no events in a list
                // keeps empty first and last cells.
                table.Rows.Add(new Object[] { user,null,null,null,null,null,null,null,null,0,0,0,0});
            }

            fillTable1(_loginAudit.local_4624_logs, _l_users, table,1,2,9);
            fillTable1(_loginAudit.local_4625_logs, _l_users, table,3,4,10);
            fillTable1(_loginAudit.rdp_4624_logs_d, _l_users, table,5,6,11);
            fillTable1(_loginAudit.rdp_4625_logs_d, _l_users, table,7,8,12);
            _loginAudit.stats_table1 = table;

            Trace.WriteLine("buildStatsTable1");
        }

        /// <summary>
        /// Lists failure chains of at least _b_force_th events: local ones from local_4625_logs and
        /// remote ones from the non-local list. These chains split on user as well as source IP, so
        /// alternating users from one IP give separate chains.
        /// </summary>
        public override void buildStatsTable2()
        {
            List<List<EvtLog>> attempt_chains;
            
            DataTable table = new DataTable("UnsuccessfulLoginAttemptsByUser");
            table.Columns.Add("user", typeof(String));
            table.Columns.Add("date", typeof(DateTime));
            table.Columns.Add("date2", typeof(DateTime));
            table.Columns.Add("attempts_count", typeof(int));
            table.Columns.Add("type", typeof(string));

            // getAttemptChains also adds users to _l_users, so users found here reach stats table
            // 1 only if this runs before buildStatsTable1.
            attempt_chains = getAttemptChains(_loginAudit.the_rest_logs, "domain_user");

            // local
            foreach (List<EvtLog> chain in getAttemptChains(_loginAudit.local_4625_logs, "domain_user"))
            {
                // local_4625_logs holds only failures, so chains there break only on a change of
                // user or IP, or on a long gap.
                if (chain.Count >= _b_force_th)
                {
                    table.Rows.Add(new Object[] { chain[0].domain_user, chain[0].log_time, chain.Last().log_time, chain.Count, "LOCAL" });
                }
            }

            // remote

            foreach (List<EvtLog> evt_lst in attempt_chains)
            {
                if (evt_lst.Count >= _b_force_th)
                {
                    // IPv4 chains get REMOTE in the type column; IPv6 chains get their source
                    // address there instead.
                    if (!evt_lst[0].isIPv6())
                    {
                        table.Rows.Add(new Object[] { evt_lst[0].domain_user, evt_lst[0].log_time, evt_lst.Last().log_time, evt_lst.Count, "REMOTE" });
                    }
                    else
                    {
                        table.Rows.Add(new Object[] { evt_lst[0].domain_user, evt_lst[0].log_time, evt_lst.Last().log_time, evt_lst.Count, evt_lst[0].source_ip });
                    }
                }
            }
            _loginAudit.stats_table2 = table;
            Trace.WriteLine("buildStatsTable2");
        }

        /// <summary>
        /// Adds one row per source-IP failure chain of at least _b_force_th events, with its first
        /// and last times and its distinct users in first-seen order, each followed by a comma and
        /// a space; users u1 and u2 give "u1, u2, ".
        /// </summary>
        public override void buildStatsTable3()
        {
            DataTable table = new DataTable("UnsuccessfulRemoteLoginBySrc");
            table.Columns.Add("source_ip", typeof(String));
            table.Columns.Add("source_workst", typeof(String));
            table.Columns.Add("date", typeof(DateTime));
            table.Columns.Add("date2", typeof(DateTime));
            table.Columns.Add("attempts_count", typeof(int));
            table.Columns.Add("users", typeof(string));
            List<string> temp_users_lst = new List<string>();
            string temp_users = "";

            foreach (RdpConnLog rdpLog in _loginAudit.rdp_4625_logs)
            {
                if (rdpLog.logs_462x.Count >= _b_force_th)
                {
                    foreach (EvtLog evt in rdpLog.logs_462x)
                    {
                        if (!temp_users_lst.Contains(evt.domain_user))
                        {
                            temp_users_lst.Add(evt.domain_user);
                            temp_users += evt.domain_user + ", ";
                        }
                    }
                    table.Rows.Add(new Object[] {   rdpLog.logs_462x[0].source_ip,
                                                    rdpLog.logs_462x[0].workstation_name,
                                                    rdpLog.logs_462x[0].log_time.Value,
                                                    rdpLog.logs_462x.Last().log_time.Value,
                                                    rdpLog.logs_462x.Count,
                                                    temp_users});
                    // Reset for each chain so that every row lists only that chain's users.
                    temp_users_lst.Clear();
                    temp_users = "";
                }
            }
            _loginAudit.stats_table3 = table;
            Trace.WriteLine("buildStatsTable3");
        }

        /// <summary>
        /// Adds one row per deduplicated remote success whose IP is neither private nor reserved by
        /// the EvtLog helpers; user and domain go in separate columns.
        /// </summary>
        public override void buildStatsTable4()
        {
            DataTable table = new DataTable("SuccessfulRemoteLogins");
            table.Columns.Add("account", typeof(String));
            table.Columns.Add("domain", typeof(String));
            table.Columns.Add("workstation", typeof(String));
            table.Columns.Add("source_ip", typeof(String));
            table.Columns.Add("date", typeof(DateTime));

            foreach (EvtLog evt in _loginAudit.rdp_4624_logs_d)
            {
                if (!evt.isPrivateIP() && !evt.isSomeReservedIp())
                {
                    table.Rows.Add(new Object[] { evt.user, evt.domain, evt.workstation_name, evt.source_ip, evt.log_time.Value });
                }
            }
            _loginAudit.stats_table4 = table;
            Trace.WriteLine("buildStatsTable4");
        }

        /// <summary>
        /// A single row holding how many SSH and FTP failures were collected; buildSSH4625List and
        /// buildFTP4625List must run first.
        /// </summary>
        public override void buildStatsTable5()
        {
            DataTable table = new DataTable("Unsuccessful_SSH_FTP_Stats");
            table.Columns.Add("SSH",typeof(int));
            table.Columns.Add("FTP", typeof(int));
            table.Rows.Add(new Object[] { _loginAudit.ssh_4625_logs_d.Count, _loginAudit.ftp_4625_logs_d.Count });
            _loginAudit.stats_table5 = table;
            Trace.WriteLine("buildStatsTable5");
        }

        /// <summary>
        /// Adds one row per source_ip counted in rem_fail_ip_sum; the table is empty unless
        /// buildSSH4625List ran first.
        /// </summary>
        public override void buildStatsTable6()
        {
            DataTable table = new DataTable("UnsuccessfulRemoteLoginIPSum");
            table.Columns.Add("source_ip", typeof(String));
            table.Columns.Add("attempts_count", typeof(int));

            foreach(KeyValuePair<string,int> pair in rem_fail_ip_sum)
            {
                table.Rows.Add(new Object[] { pair.Key, pair.Value });
            }
            _loginAudit.stats_table6 = table;
        }

        /// <summary>
        /// Adds a user once, keeping first-seen order; List.Contains is a linear scan, so the cost
        /// grows with the number of users.
        /// </summary>
        private void add_l_user(string domain_user)
        {
            if (!_l_users.Contains(domain_user))
            {
                _l_users.Add(domain_user);
            }
        }

        /// <summary>
        /// Sets first and last times for each user. A forward pass writes col_n1 from the user's
        /// first event in log_list, and a backward pass writes col_n2 from the last one, so first
        /// and last follow list order rather than earliest and latest time. Events whose user is
        /// not in user_list are skipped.
        /// </summary>
        private void fillTable1(List<EvtLog> log_list, List<string> user_list, DataTable table, int col_n1, int col_n2, int col_n3)
        {
            List<string> checked_users = new List<string>();

            foreach (EvtLog e in log_list)
            {
                foreach (string user in user_list)
                {
                    if (e.domain_user == user)
                    {
                        if (!checked_users.Contains(user))
                        {
                            foreach(DataRow row in table.Rows)
                            {
                                // DataTable column lookup by name ignores case when no other
                                // column differs only by case, so "User" finds the user column.
                                if (row["User"].ToString() == user)
                                {
                                    row.SetField(col_n1, e.log_time.Value);
                                    break;
                                }
                            }
                            checked_users.Add(user);
                            break;
                        }
                    }
                }
            }

            // Reset so the backward pass again writes each user only once.
            checked_users.Clear();

            for (int i = log_list.Count - 1; i >= 0; i--)
            {
                foreach (string user in user_list)
                {
                    if (log_list[i].domain_user == user)
                    {
                        if (!checked_users.Contains(user))
                        {
                            foreach (DataRow row in table.Rows)
                            {
                                if (row["User"].ToString() == user)
                                {
                                    row.SetField(col_n2, log_list[i].log_time.Value);
                                    break;
                                }
                            }
                            checked_users.Add(user);
                            break;
                        }
                    }
                }
            }


            // Every call rewrites all four count columns from the dictionaries, whichever list it
            // was given.
            foreach (DataRow row in table.Rows)
            {
                if (local_ok_count.ContainsKey(row["User"].ToString()))
                {
                    row.SetField(9, local_ok_count[row["User"].ToString()]);
                }
                if (local_fail_count.ContainsKey(row["User"].ToString()))
                {
                    row.SetField(10, local_fail_count[row["User"].ToString()]);
                }
                if (rem_ok_count.ContainsKey(row["User"].ToString()))
                {
                    row.SetField(11, rem_ok_count[row["User"].ToString()]);
                }
                if (rem_fail_count.ContainsKey(row["User"].ToString()))
                {
                    row.SetField(12, rem_fail_count[row["User"].ToString()]);
                }
            }
        }

        // helper function to build failed login attempt chains
        /// <summary>
        /// key_var: "source_ip" or "domain_user"
        /// </summary>
        /// <param name="log_list"></param>
        /// <param name="key_var"></param>
        /// <returns></returns>
        private List<List<EvtLog>> getAttemptChains(List<EvtLog> log_list, string key_var)
        {
            // A chain is a run of neighbouring failures (4625), each meeting conditionsMet against
            // the event right before it in log_list. Any other event, or a failure that fails the
            // test, closes the open chain, and such a failure opens a new one. With a 10-second
            // limit, failures from IP X at 0 s and 5 s, then a success, then a failure from X at 8
            // s give the chains [0 s, 5 s] and [8 s]. Every chained user goes into _l_users.
            List<List<EvtLog>> attempt_chains = new List<List<EvtLog>>();
            EvtLog e_prev = null;
            List<EvtLog> tempList = new List<EvtLog>();
            EvtLog last_e;

            if (log_list.Any())
            {
                last_e = log_list.Last();
            } else
            {
                // An empty list gives no chains.
                return attempt_chains;
            }

            foreach (EvtLog e in log_list)
            {
                if (e_prev == null)
                {
                    e_prev = e;
                    if (e.event_id == 4625)
                    {
                        tempList.Add(e);
                        add_l_user(e.domain_user);
                    }
                }
                else
                {
                    if (e.event_id == 4625 && conditionsMet(e, e_prev, key_var))
                    {
                        tempList.Add(e);
                        add_l_user(e.domain_user);
                    }
                    else
                    {
                        if (tempList.Any())
                        {
                            attempt_chains.Add(tempList);
                            tempList = new List<EvtLog>();
                        }
                        // tempList is always empty at this point, after the flush above or because
                        // no chain was open, so a failure that broke the chain starts the next
                        // one.
                        if (e.event_id == 4625 && !tempList.Any())
                        {
                            tempList.Add(e);
                            add_l_user(e.domain_user);
                        }
                    }
                    e_prev = e;
                }
                // The last element closes whatever chain is still open.
                if (e == last_e && tempList.Any())
                {
                    attempt_chains.Add(tempList);
                }
            }

            return attempt_chains;
        }

        /// <summary>
        /// Requires the same event ID as the previous event, so a non-failure in between breaks the
        /// chain. source_ip mode also needs the same IP, domain_user mode needs the same IP and
        /// user, and both need chainTimeDiffOk; any other key_var never matches.
        /// </summary>
        private bool conditionsMet(EvtLog e, EvtLog e_prev, string key_var)
        {
            if (key_var == "source_ip")
            {
                if (e.event_id == e_prev.event_id && e.source_ip == e_prev.source_ip)
                {
                    if (chainTimeDiffOk(e_prev.log_time.Value, e.log_time.Value))
                    {
                        return true;
                    }
                }
            }
            else if (key_var == "domain_user")
            {
                if (e.event_id == e_prev.event_id && e.source_ip == e_prev.source_ip &&
                e_prev.domain_user == e.domain_user)
                {
                    if (chainTimeDiffOk(e_prev.log_time.Value, e.log_time.Value))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True when the second time is less than _log_fail_chain_th seconds after the first; with
        /// 30, a gap of 29.9 s passes and 30 s does not.
        /// </summary>
        private bool chainTimeDiffOk(DateTime dateTime1, DateTime dateTime2)
        {
            TimeSpan ts = (dateTime2 - dateTime1);
            if (ts.TotalSeconds < _log_fail_chain_th)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Same test with a fixed 4-second limit, used for duplicate removal.
        /// </summary>
        private bool duplicateTimeDiffOk(DateTime dateTime1, DateTime dateTime2)
        {
            TimeSpan ts = (dateTime2 - dateTime1);
            if (ts.TotalSeconds < 4)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Appends e unless it repeats the list's last entry, meaning the same event ID, logon
        /// process, user, source IP and logon type, less than 4 s later. Only the last kept entry
        /// is compared, so events at 0 s, 2 s and 4 s keep 0 s and 4 s and drop 2 s. Returns
        /// whether e was added.
        /// </summary>
        private bool addIfNotDuplicate(EvtLog e, List<EvtLog> lst)
        {
            if (lst.Count != 0)
            {
                EvtLog prev = lst.Last();
                if (e.event_id == prev.event_id)
                {
                    if (duplicateTimeDiffOk(prev.log_time.Value, e.log_time.Value) &&
                        e.logon_process_name == prev.logon_process_name &&
                        e.domain_user == prev.domain_user &&
                        e.source_ip == prev.source_ip &&
                        e.logon_type == prev.logon_type)
                    {
                        return false;
                    }
                }
            }
            lst.Add(e);
            return true;
        }
    }
}
