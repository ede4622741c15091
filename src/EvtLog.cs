/*
 * Holds one parsed event-log record. Which of the four constructors is used depends on the fields
 * that kind of event carries, and every field is also exposed as a read-write property. Callers
 * classify the source address with the IP methods, then copy the record into a DataTable with
 * addRowSecur or addRowMSWin. Those methods pass values by position, so their order must match the
 * columns the caller defined on that table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

namespace SysVulnCheck
{
    /// <summary>
    /// Class that represents windows event log columns
    /// </summary>
    class EvtLog
    {
        private int _event_id;
        private int _event_record_id;
        private string _source_ip;
        private string _domain;
        private string _user;
        private int _logon_type;
        private string _logon_process_name;
        private string _process_name;
        private string _workstation_name;
        private DateTime? _log_time;
        /// <summary>
        /// Only the first constructor derives this field. Every other constructor leaves it null.
        /// </summary>
        private string _domain_user;

        /// <summary>
        /// Only the five-argument constructor sets these two fields. The logon and address fields
        /// stay null or zero on such records.
        /// </summary>
        private string _app_name;
        private string _app_publisher;

        /// <summary>
        /// Positional values. Both param constructors set param1 to param5, but only the
        /// nine-argument constructor sets param6.
        /// </summary>
        private string _param1;
        private string _param2;
        private string _param3;
        private string _param4;
        private string _param5;
        private string _param6;

        /// <summary>
        /// Builds a logon-style record. This is the only constructor that sets _source_ip, so the
        /// IP methods below expect a record created here.
        /// </summary>
        public EvtLog(int event_id, int event_record_id, string source_ip, string domain, string user, int logon_type, string logon_process_name, string process_name, string workstation_name, DateTime? log_time)
        {
            _event_id = event_id;
            _event_record_id = event_record_id;
            _source_ip = source_ip;
            _domain = domain;
            _user = user;
            _logon_type = logon_type;
            _logon_process_name = logon_process_name;
            _process_name = process_name;
            _log_time = log_time;
            _workstation_name = workstation_name;

            // Example: domain "CORP", user "ann" on machine "PC1" gives "CORP\ann". Domain "pc1"
            // on the same machine gives "ann", because the name comparison ignores case. A null
            // domain is not equal to string.Empty, so it reaches the concatenation and yields
            // "\ann".
            if (domain != string.Empty && !string.Equals(domain, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                _domain_user = domain + "\\" + user;
            }
            else {
                _domain_user = user;
            }
        }

        //for 1033 log
        public EvtLog(int event_id, int event_record_id, string app_name, string app_publisher, DateTime? log_time)
        {
            _event_id = event_id;
            _event_record_id = event_record_id;
            _app_name = app_name;
            _app_publisher = app_publisher;
            _log_time = log_time;
        }

        //for 1006, 1009, 1116, 1117, 5807 etc logs
        public EvtLog(int event_id, int event_record_id, string param1, string param2, string param3, string param4, string param5, DateTime? log_time)
        {
            _event_id = event_id;
            _event_record_id = event_record_id;
            _param1 = param1;
            _param2 = param2;
            _param3 = param3;
            _param4 = param4;
            _param5 = param5;
            _log_time = log_time;
        }

        //for 1018 log
        public EvtLog(int event_id, int event_record_id, string param1, string param2, string param3, string param4, string param5, string param6, DateTime? log_time)
        {
            _event_id = event_id;
            _event_record_id = event_record_id;
            _param1 = param1;
            _param2 = param2;
            _param3 = param3;
            _param4 = param4;
            _param5 = param5;
            _param6 = param6;
            _log_time = log_time;
        }

        public int event_id { get => _event_id; set => _event_id = value; }
        public int event_record_id { get => _event_record_id; set => _event_record_id = value; }
        public string source_ip { get => _source_ip; set => _source_ip = value; }
        public string domain { get => _domain; set => _domain = value; }
        public string user { get => _user; set => _user = value; }
        public int logon_type { get => _logon_type; set => _logon_type = value; }
        public string logon_process_name { get => _logon_process_name; set => _logon_process_name = value; }
        public string process_name { get => _process_name; set => _process_name = value; }

        public DateTime? log_time { get => _log_time;
            set => _log_time = value; }
        public string workstation_name { get => _workstation_name;
            set => _workstation_name = value; }
        public string domain_user { get => _domain_user;
                set => _domain_user = value; }

        public string app_name { get => _app_name; set => _app_name = value; }
        public string app_publisher { get => _app_publisher; set => _app_publisher = value; }

        public string param1 { get => _param1; set => _param1 = value; }
        public string param2 { get => _param2; set => _param2 = value; }
        public string param3 { get => _param3; set => _param3 = value; }
        public string param4 { get => _param4; set => _param4 = value; }
        public string param5 { get => _param5; set => _param5 = value; }
        public string param6 { get => _param6; set => _param6 = value; }

        /// <summary>
        /// Matches only these two exact loopback strings. Other 127.x addresses and expanded IPv6
        /// loopback forms return false.
        /// </summary>
        public bool hasLocalHostIp()
        {
            if (_source_ip == "127.0.0.1" || _source_ip == "::1")
            {
                return true;
            }

            return false;
        }

        public bool isSomeRemoteIp()
        {
            // Returns false only for loopback, an empty string or "-". Everything else returns
            // true, including link-local, private and null addresses, because Contains finds no
            // null in this list.
            if((new List<string>() { "127.0.0.1", "::1", "", "-" }).Contains(_source_ip)){
                return false;
            }

            return true;
        }

        public bool isSomeReservedIp()
        {
            // Prefix test for IPv4 link-local 169.254.x.x and IPv6 link-local fe80. The fe80 test
            // is case-sensitive, so "FE80::1" returns false. A non-null _source_ip is required.
            if (_source_ip.StartsWith("169.254.") || _source_ip.StartsWith("fe80"))
            {
                return true;
            }

            return false;
        }

        public bool isPrivateIP()
        {
            if (_source_ip.StartsWith("10."))
            { 
                return true; 
            }
            if (_source_ip.StartsWith("192.168."))
            {
                return true;
            }
            if (Regex.IsMatch(_source_ip, @"^172\.1[6-9]\.") || Regex.IsMatch(_source_ip, @"^172\.2[0-9]\.") || Regex.IsMatch(_source_ip, @"^172\.3[0-1]\."))
            {
                return true;
            }
            return false;
        }

        public bool isIPv6()
        {
            // Any colon counts, so "::1" and "fe80::1" both return true.
            if (_source_ip.Contains(":"))
            {
                return true;
            }

            return false;
        }

        public void addRowMSWin(DataTable table)
        {
            // Seven values, in the order the caller's table expects: event id, record id, ip,
            // domain, user, workstation, time. log_time must be non-null, because .Value throws
            // InvalidOperationException otherwise.
            table.Rows.Add(_event_id, _event_record_id, _source_ip, this._domain, _user, _workstation_name, _log_time.Value);
        }

        public void addRowSecur(DataTable table)
        {
            // Same layout as addRowMSWin, but with logon type and logon process name inserted
            // between user and workstation, giving nine values for the security table.
            table.Rows.Add(_event_id, _event_record_id, _source_ip, this._domain, _user, _logon_type, _logon_process_name, _workstation_name, _log_time.Value);
        }
    }
}
