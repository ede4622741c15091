/*
 * Fills the CurveBall row for Windows 10 and the Server releases sharing its release IDs. The
 * constructor stamps identity and "?" placeholders and sets the affected names and release IDs.
 * create_row writes the KB-and-cutoff verdict to "patched" unconditionally.
 */
using System.Collections.Generic;
using System.Data;

namespace SysVulnCheck.PatchesCheckers
{
    /// <summary>
    /// Windows CryptoAPI spoofing (CurveBall): patched when a fixing KB is installed, else judged
    /// from the security updates since the cutoff.
    /// </summary>
    class CurveBallChecker : VulnChecker
    {
        public CurveBallChecker(DataRow row, OsInfo os_info)
        {
            _row = row;
            _row["name"] = "CVE-2020-0601";
            _row["codename"] = "CurveBall";
            _row["security_bulletin"] = "?";
            _row["affected_file"] = "?";
            _row["detected_ver"] = "?";
            _row["expected_ver"] = "?";
            _row["patched"] = "?";
            _row["applicable"] = "?";

            _os_info = os_info;

            //ref1 - https://msrc.microsoft.com/update-guide/vulnerability/CVE-2020-0601
            _names_affected = new string[] { "Windows 10", "Server" };
            // Per CurveBall_WindowsTenAndServerNeedAListedRelease, Windows 10 Pro with 1909 is
            // applicable and with 2004 is not. Server 2012 R2 with no release ID is not applicable
            // either.
            _versions_affected = new string[] { "1607", "1703", "1709", "1803", "1809", "1903", "1909" };
        }

        protected override DataRow create_row()
        {
            _row["patched"] = patched_by_kbs_and_cutoff(_kb_patches, "20200114");
            return _row;
        }

        private static readonly List<string> _kb_patches = new List<string>() {
            /*
             * All CVE-2020-0601 KBs (January 2020)
             * Ref - https://msrc.microsoft.com/update-guide/vulnerability/CVE-2020-0601
             */
            "KB4534271", /* Windows 10 1607, Server 2016 */
            "KB4534276", /* Windows 10 1709 */
            "KB4534293", /* Windows 10 1803 */
            "KB4534273", /* Windows 10 1809, Server 2019 */
            "KB4528760" /* Windows 10 1903, 1909 */
        };
    }
}
