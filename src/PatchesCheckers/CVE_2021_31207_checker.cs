/*
 * Fills the vulnerability_patches row for the ProxyShell security feature bypass. The constructor
 * stamps name and codename and marks every result "?". create_row requires an Exchange "v15"
 * install, otherwise setting applicable to "false". On hosts with Exchange, it asks the shared
 * KB-and-cutoff rule for "patched", using a later cutoff and KB than the other Exchange checkers.
 */
using System.Collections.Generic;
using System.Data;

namespace SysVulnCheck.PatchesCheckers
{
    /// <summary>
    /// Exchange Server security feature bypass (ProxyShell): applies only where Exchange Server
    /// 2013, 2016 or 2019 is installed.
    /// </summary>
    class CVE_2021_31207_checker : VulnChecker
    {
        public CVE_2021_31207_checker(DataRow row, OsInfo os_info)
        {
            _row = row;
            _row["name"] = "CVE-2021-31207";
            _row["codename"] = "ProxyShell";
            _row["security_bulletin"] = "?";
            _row["affected_file"] = "?";
            _row["detected_ver"] = "?";
            _row["expected_ver"] = "?";
            _row["patched"] = "?";
            _row["applicable"] = "?";

            _os_info = os_info;

            //ref1 - https://msrc.microsoft.com/update-guide/vulnerability/CVE-2021-31207
            _names_affected = new string[] { "2008 R2", "2012", "2012 R2", "Server" };
            // Same Server 2016 and 2019 release IDs as the other Exchange checkers.
            _versions_affected = new string[] { "1607", "1809" };
        }

        protected override DataRow create_row()
        {
            // Applies only where Exchange Server is installed.
            if (!isExchangeInstalled("v15"))
            {
                _row["applicable"] = "false";
                return _row;
            }

            // The cutoff and KB differ from the other Exchange checkers; both belong to this CVE's
            // update, so keep them together when editing.
            _row["patched"] = patched_by_kbs_and_cutoff(_kb_patches, "20210511");
            return _row;
        }

        private static readonly List<string> _kb_patches = new List<string>() {
            /*
             * All CVE-2021-31207 KBs (May 2021)
             * Ref - https://msrc.microsoft.com/update-guide/vulnerability/CVE-2021-31207
             */
            "KB5003435" /* Exchange Server 2013 CU23, 2016 CU19 and CU20, 2019 CU8 and CU9 */
        };
    }
}
