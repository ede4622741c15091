using System.Collections.Generic;
using System.Data;

namespace SysVulnCheck.PatchesCheckers
{
    /// <summary>
    /// HTTP protocol stack (http.sys) remote code execution: patched when the fixing KB is
    /// installed, else judged from the security updates since the cutoff.
    /// </summary>
    class CVE_2021_31166_checker : VulnChecker
    {
        public CVE_2021_31166_checker(DataRow row, OsInfo os_info)
        {
            _row = row;
            _row["name"] = "CVE-2021-31166";
            _row["codename"] = "?";
            _row["security_bulletin"] = "?";
            _row["affected_file"] = "?";
            _row["detected_ver"] = "?";
            _row["expected_ver"] = "?";
            _row["patched"] = "?";
            _row["applicable"] = "?";

            _os_info = os_info;

            //ref1 - https://msrc.microsoft.com/update-guide/vulnerability/CVE-2021-31166
            _names_affected = new string[] { "Windows 10", "Server" };
            _versions_affected = new string[] { "2004", "2009" };
        }

        protected override DataRow create_row()
        {
            _row["patched"] = patched_by_kbs_and_cutoff(_kb_patches, "20210511");
            return _row;
        }

        private static readonly List<string> _kb_patches = new List<string>() {
            /*
             * All CVE-2021-31166 KBs (May 2021)
             * Ref - https://msrc.microsoft.com/update-guide/vulnerability/CVE-2021-31166
             */
            "KB5003173" /* Windows 10 and Server 2004, 20H2 */
        };
    }
}
