/*
 * Fills a single row for the two DejaBlue Remote Desktop Services CVEs. The constructor writes
 * both IDs into "name", resets the result columns to "?" and lists affected names and release IDs.
 * create_row has no install gate: it always stores the verdict from the KB list and cutoff in
 * "patched". Applicability is left to the base class.
 */
using System.Collections.Generic;
using System.Data;

namespace SysVulnCheck.PatchesCheckers
{
    /// <summary>
    /// Remote Desktop Services remote code execution (DejaBlue): patched when a fixing KB is
    /// installed, else judged from the security updates since the cutoff.
    /// </summary>
    class DejaBlueChecker : VulnChecker
    {
        public DejaBlueChecker(DataRow row, OsInfo os_info)
        {
            _row = row;
            // One row and one verdict cover both CVEs, since the same KBs fix them. Code that
            // looks rows up by name, like the tests' Single over "name", must match this combined
            // string.
            _row["name"] = "CVE-2019-1181, CVE-2019-1182";
            _row["codename"] = "DejaBlue";
            _row["security_bulletin"] = "?";
            _row["affected_file"] = "?";
            _row["detected_ver"] = "?";
            _row["expected_ver"] = "?";
            _row["patched"] = "?";
            _row["applicable"] = "?";

            _os_info = os_info;

            //ref1 - https://msrc.microsoft.com/update-guide/vulnerability/CVE-2019-1181
            _names_affected = new string[] { "Windows 7", "2008 R2", "Windows 8.1", "2012", "2012 R2", "Windows 10", "Server" };
            // Windows 10 and Server names need one of these values. Windows 7, 2008 R2, 8.1 and
            // the 2012 entries are listed by name only.
            _versions_affected = new string[] { "10240", "1511", "1607", "1703", "1709", "1803", "1809", "1903" };
        }

        protected override DataRow create_row()
        {
            // Any one KB from the list gives "true". Otherwise only the dated security updates
            // against the cutoff can decide, and with no updates at all the tests expect "?".
            _row["patched"] = patched_by_kbs_and_cutoff(_kb_patches, "20190813");
            return _row;
        }

        private static readonly List<string> _kb_patches = new List<string>() {
            /*
             * All CVE-2019-1181 and CVE-2019-1182 KBs (August 2019)
             * Ref - https://msrc.microsoft.com/update-guide/vulnerability/CVE-2019-1181
             */
            "KB4512506", /* Windows 7 SP1, Server 2008 R2 SP1 monthly rollup */
            "KB4512486", /* Windows 7 SP1, Server 2008 R2 SP1 security only */
            "KB4512488", /* Windows 8.1, Server 2012 R2 monthly rollup */
            "KB4512489", /* Windows 8.1, Server 2012 R2 security only */
            "KB4512518", /* Server 2012 monthly rollup */
            "KB4512482", /* Server 2012 security only */
            "KB4512497", /* Windows 10 1507 */
            "KB4512517", /* Windows 10 1607, Server 2016 */
            "KB4512507", /* Windows 10 1703 */
            "KB4512516", /* Windows 10 1709 */
            "KB4512501", /* Windows 10 1803 */
            "KB4511553", /* Windows 10 1809, Server 2019 */
            "KB4512508" /* Windows 10 1903 */
        };
    }
}
