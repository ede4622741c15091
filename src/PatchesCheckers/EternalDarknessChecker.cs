using System.Collections.Generic;
using System.Data;

namespace SysVulnCheck.PatchesCheckers
{
    /// <summary>
    /// SMBv3 compression remote code execution (EternalDarkness): patched when the fixing KB is
    /// installed, else judged from the security updates since the cutoff.
    /// </summary>
    class EternalDarknessChecker : VulnChecker
    {
        public EternalDarknessChecker(DataRow row, OsInfo os_info)
        {
            _row = row;
            _row["name"] = "CVE-2020-0796";
            _row["codename"] = "EternalDarkness";
            _row["security_bulletin"] = "?";
            _row["affected_file"] = "?";
            _row["detected_ver"] = "?";
            _row["expected_ver"] = "?";
            _row["patched"] = "?";
            _row["applicable"] = "?";

            _os_info = os_info;

            //ref1 - https://msrc.microsoft.com/update-guide/vulnerability/CVE-2020-0796
            _names_affected = new string[] { "Windows 10", "Server" };
            _versions_affected = new string[] { "1903", "1909" };
        }

        protected override DataRow create_row()
        {
            _row["patched"] = patched_by_kbs_and_cutoff(_kb_patches, "20200312");
            return _row;
        }

        private static readonly List<string> _kb_patches = new List<string>() {
            /*
             * All CVE-2020-0796 KBs (March 2020, out of band)
             * Ref - https://msrc.microsoft.com/update-guide/vulnerability/CVE-2020-0796
             */
            "KB4551762" /* Windows 10 and Server 1903, 1909 */
        };
    }
}
