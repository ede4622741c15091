using System.Collections.Generic;
using System.Data;

namespace SysVulnCheck.PatchesCheckers
{
    /// <summary>
    /// Remote Desktop Services remote code execution (BlueKeep): patched when a fixing KB is
    /// installed, else judged from the security updates since the cutoff.
    /// </summary>
    class BlueKeepChecker : VulnChecker
    {
        public BlueKeepChecker(DataRow row, OsInfo os_info)
        {
            _row = row;
            _row["name"] = "CVE-2019-0708";
            _row["codename"] = "BlueKeep";
            _row["security_bulletin"] = "?";
            _row["affected_file"] = "?";
            _row["detected_ver"] = "?";
            _row["expected_ver"] = "?";
            _row["patched"] = "?";
            _row["applicable"] = "?";

            _os_info = os_info;

            //ref1 - https://msrc.microsoft.com/update-guide/vulnerability/CVE-2019-0708
            _names_affected = new string[] { "Windows XP", "2003", "Vista", "2008", "Windows 7", "2008 R2" };
            _versions_affected = new string[] { "3790" };
        }

        protected override DataRow create_row()
        {
            _row["patched"] = patched_by_kbs_and_cutoff(_kb_patches, "20190514");
            return _row;
        }

        private static readonly List<string> _kb_patches = new List<string>() {
            /*
             * All CVE-2019-0708 KBs (May 2019)
             * Ref - https://msrc.microsoft.com/update-guide/vulnerability/CVE-2019-0708
             */
            "KB4499175", /* Windows 7 SP1, Server 2008 R2 SP1 security only */
            "KB4499164", /* Windows 7 SP1, Server 2008 R2 SP1 monthly rollup */
            "KB4499180", /* Vista SP2, Server 2008 SP2 security only */
            "KB4499149", /* Server 2008 SP2 monthly rollup */
            "KB4500331" /* Windows XP SP3, Server 2003 SP2 */
        };
    }
}
