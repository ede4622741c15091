using System;
using System.Collections.Generic;
using System.Data;

namespace SysVulnCheck.PatchesCheckers
{
    /// <summary>
    /// Compares the version of srv.sys with the fixed version for the OS build; an installed
    /// fixing KB also counts as patched.
    /// </summary>
    class EternalBlueChecker : VulnChecker
    {
        public EternalBlueChecker(DataRow row, OsInfo os_info)
        {
            _row = row;
            _row["name"] = "CVE-2017-0144";
            _row["codename"] = "EternalBlue";
            _row["security_bulletin"] = "MS17-010";
            _row["affected_file"] = "?";
            _row["detected_ver"] = "?";
            _row["expected_ver"] = "?";
            _row["patched"] = "?";
            _row["applicable"] = "?";

            _os_info = os_info;

            //ref1 - https://docs.microsoft.com/en-us/security-updates/SecurityBulletins/2017/ms17-010
            _names_affected = new string[] { "Windows XP", "2003", "Vista", "2008", "Windows 7", "2008 R2", "Windows 8", "2012", "Windows 8.1", "2012 R2", "Windows 10", "Server" };
            // Release IDs and build numbers (1507 and Server 2003 have no release ID).
            _versions_affected = new string[] { "3790", "10240", "1511", "1607" };
        }

        protected override DataRow create_row()
        {
            // A listed KB is enough for "true"; the file is still read for the version columns.
            if (isKBInstalled(_os_info.kbs, _kb_patches))
                _row["patched"] = "true";

            string srv_sys = Environment.GetEnvironmentVariable("windir") + @"\System32\drivers\srv.sys";
            _row["affected_file"] = srv_sys;
            Version detected_v = new Version(get_file_version(srv_sys));
            _row["detected_ver"] = detected_v.ToString();

            // Vista and Server 2008 SP2 have two servicing branches: GDR below 6.0.6002.20000,
            // LDR from there on.
            Version expected_v;
            if (_os_info.os_build_number == "6002" || _os_info.os_build_number == "6003")
                expected_v = isInRange(detected_v, new Version("6.0.6002.0"), new Version("6.0.6002.20000")) ? new Version("6.0.6002.19743") : new Version("6.0.6002.24067");
            else
                expected_v = new Version(_fixed_versions[_os_info.os_build_number]);
            _row["expected_ver"] = expected_v.ToString();

            if (isBiggerOrEqual(detected_v, expected_v))
                _row["patched"] = "true";
            else if (_row["patched"].ToString() != "true")
                _row["patched"] = "false";

            return _row;
        }

        /// <summary>
        /// Fixed srv.sys version for each OS build number.
        /// </summary>
        private static readonly Dictionary<string, string> _fixed_versions = new Dictionary<string, string>() {
            { "2600", "5.1.2600.7208" },    /* Windows XP */
            { "3790", "5.2.3790.6021" },    /* Server 2003 */
            { "7601", "6.1.7601.23689" },   /* Windows 7, Server 2008 R2 */
            { "9200", "6.2.9200.22099" },   /* Windows 8, Server 2012 */
            { "9600", "6.3.9600.18604" },   /* Windows 8.1, Server 2012 R2 */
            { "10240", "10.0.10240.17319" }, /* Windows 10 1507 */
            { "10586", "10.0.10586.839" },  /* Windows 10 1511 */
            { "14393", "10.0.14393.953" }   /* Windows 10 1607, Server 2016 */
        };

        private static readonly List<string> _kb_patches = new List<string>() {
            /*
             * All MS17-010 KBs (March 2017, May 2017 for XP and 2003)
             * Ref - https://docs.microsoft.com/en-us/security-updates/SecurityBulletins/2017/ms17-010
             */
            "KB4012598", /* Windows XP, Server 2003, Vista, Server 2008, Windows 8 */
            "KB4012212", /* Windows 7, Server 2008 R2 security only */
            "KB4012215", /* Windows 7, Server 2008 R2 monthly rollup */
            "KB4012213", /* Windows 8.1, Server 2012 R2 security only */
            "KB4012216", /* Windows 8.1, Server 2012 R2 monthly rollup */
            "KB4012214", /* Server 2012 security only */
            "KB4012217", /* Server 2012 monthly rollup */
            "KB4012606", /* Windows 10 1507 */
            "KB4013198", /* Windows 10 1511 */
            "KB4013429"  /* Windows 10 1607, Server 2016 */
        };
    }
}
