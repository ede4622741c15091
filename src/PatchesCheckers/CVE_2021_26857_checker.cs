/*
 * Fills one vulnerability_patches row for the Exchange Unified Messaging deserialization flaw.
 * Unlike the other Exchange checkers, it looks for both the "v15" and "v14" installs, so Exchange
 * 2010 SP3 counts too. Where neither is present, applicable becomes "false" and patched stays "?".
 * Otherwise the verdict over two KBs and the cutoff fills "patched".
 */
using System.Collections.Generic;
using System.Data;

namespace SysVulnCheck.PatchesCheckers
{
    /// <summary>
    /// Exchange Server Unified Messaging deserialization: applies only where Exchange Server 2010
    /// SP3, 2013, 2016 or 2019 is installed.
    /// </summary>
    class CVE_2021_26857_checker : VulnChecker
    {
        public CVE_2021_26857_checker(DataRow row, OsInfo os_info)
        {
            _row = row;
            _row["name"] = "CVE-2021-26857";
            _row["codename"] = "?";
            _row["security_bulletin"] = "?";
            _row["affected_file"] = "?";
            _row["detected_ver"] = "?";
            _row["expected_ver"] = "?";
            _row["patched"] = "?";
            _row["applicable"] = "?";

            _os_info = os_info;

            //ref1 - https://msrc.microsoft.com/update-guide/vulnerability/CVE-2021-26857
            _names_affected = new string[] { "2008", "2008 R2", "2012", "2012 R2", "Server" };
            _versions_affected = new string[] { "1607", "1809" };
        }

        protected override DataRow create_row()
        {
            // Applies only where Exchange Server is installed.
            if (!isExchangeInstalled("v15", "v14"))
            {
                _row["applicable"] = "false";
                return _row;
            }

            // KB5000978 covers the v14 install and KB5000871 the v15 ones. Either one listed as
            // installed reports "true", as KbAndCutoffRules shows for a listed KB.
            _row["patched"] = patched_by_kbs_and_cutoff(_kb_patches, "20210302");
            return _row;
        }

        private static readonly List<string> _kb_patches = new List<string>() {
            /*
             * All CVE-2021-26857 KBs (March 2021)
             * Ref - https://msrc.microsoft.com/update-guide/vulnerability/CVE-2021-26857
             */
            "KB5000871", /* Exchange Server 2013 CU23, 2016 CU18 and CU19, 2019 CU7 and CU8 */
            "KB5000978" /* Exchange Server 2010 SP3 */
        };
    }
}
