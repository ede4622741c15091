using System.Collections.Generic;
using System.Data;

namespace SysVulnCheck.PatchesCheckers
{
    /// <summary>
    /// Windows TCP/IP ICMPv6 remote code execution (Bad Neighbor): patched when a fixing KB is
    /// installed, else judged from the security updates since the cutoff.
    /// </summary>
    class BadNeighborChecker : VulnChecker
    {
        public BadNeighborChecker(DataRow row, OsInfo os_info)
        {
            _row = row;
            _row["name"] = "CVE-2020-16898";
            _row["codename"] = "Bad Neighbor";
            _row["security_bulletin"] = "?";
            _row["affected_file"] = "?";
            _row["detected_ver"] = "?";
            _row["expected_ver"] = "?";
            _row["patched"] = "?";
            _row["applicable"] = "?";

            _os_info = os_info;

            //ref1 - https://msrc.microsoft.com/update-guide/vulnerability/CVE-2020-16898
            _names_affected = new string[] { "Windows 10", "Server" };
            _versions_affected = new string[] { "1709", "1803", "1809", "1903", "1909", "2004" };
        }

        protected override DataRow create_row()
        {
            _row["patched"] = patched_by_kbs_and_cutoff(_kb_patches, "20201013");
            return _row;
        }

        private static readonly List<string> _kb_patches = new List<string>() {
            /*
             * All CVE-2020-16898 KBs (October 2020)
             * Ref - https://msrc.microsoft.com/update-guide/vulnerability/CVE-2020-16898
             */
            "KB4580328", /* Windows 10 1709 */
            "KB4580330", /* Windows 10 1803 */
            "KB4577668", /* Windows 10 and Server 2004 */
            "KB4577671", /* Windows 10 and Server 1903, 1909 */
            "KB4579311" /* Windows 10 1809, Server 2019 */
        };
    }
}
