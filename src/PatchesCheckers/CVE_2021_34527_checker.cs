/*
 * Fills the PrintNightmare row for Windows client and server systems. No product install gates it:
 * create_row always computes "patched". Applicability is left to the base class's matching against
 * the names and release IDs set in the constructor. An installed KB from the list marks it fixed,
 * and otherwise the dated security updates are weighed against the cutoff.
 */
using System.Collections.Generic;
using System.Data;

namespace SysVulnCheck.PatchesCheckers
{
    /// <summary>
    /// Windows Print Spooler remote code execution (PrintNightmare): patched when a fixing KB is
    /// installed, else judged from the security updates since the cutoff.
    /// </summary>
    class CVE_2021_34527_checker : VulnChecker
    {
        public CVE_2021_34527_checker(DataRow row, OsInfo os_info)
        {
            _row = row;
            _row["name"] = "CVE-2021-34527";
            _row["codename"] = "PrintNightmare";
            _row["security_bulletin"] = "?";
            _row["affected_file"] = "?";
            _row["detected_ver"] = "?";
            _row["expected_ver"] = "?";
            _row["patched"] = "?";
            _row["applicable"] = "?";

            _os_info = os_info;

            //ref1 - https://msrc.microsoft.com/update-guide/vulnerability/CVE-2021-34527
            _names_affected = new string[] { "Windows 7", "2008", "2008 R2", "Windows 8.1", "2012", "2012 R2", "Windows 10", "Server" };
            // A Windows 10 or Server system counts only with one of these values;
            // CurveBall_WindowsTenAndServerNeedAListedRelease shows the same rule for another
            // checker.
            _versions_affected = new string[] { "10240", "1607", "1809", "1909", "2004", "2009", "19043" };
        }

        protected override DataRow create_row()
        {
            // No early return, so "patched" is written even for systems the base class finds not
            // applicable.
            _row["patched"] = patched_by_kbs_and_cutoff(_kb_patches, "20210706");
            return _row;
        }

        /// <summary>
        /// Rollup and security-only KBs are both listed for each older system, so either one
        /// installed gives "true" under the listed-KB rule that KbAndCutoffRules exercises.
        /// </summary>
        private static readonly List<string> _kb_patches = new List<string>() {
            /*
             * All CVE-2021-34527 KBs (July 2021, out of band)
             * Ref - https://msrc.microsoft.com/update-guide/vulnerability/CVE-2021-34527
             */
            "KB5004945", /* Windows 10 2004, 20H2, 21H1 */
            "KB5004946", /* Windows 10 1909 */
            "KB5004947", /* Windows 10 1809, Server 2019 */
            "KB5004948", /* Windows 10 1607, Server 2016 */
            "KB5004950", /* Windows 10 1507 */
            "KB5004953", /* Windows 7 SP1, Server 2008 R2 SP1 monthly rollup */
            "KB5004951", /* Windows 7 SP1, Server 2008 R2 SP1 security only */
            "KB5004954", /* Windows 8.1, Server 2012 R2 monthly rollup */
            "KB5004958", /* Windows 8.1, Server 2012 R2 security only */
            "KB5004956", /* Server 2012 monthly rollup */
            "KB5004960", /* Server 2012 security only */
            "KB5004955", /* Server 2008 SP2 monthly rollup */
            "KB5004959" /* Server 2008 SP2 security only */
        };
    }
}
