/*
 * Determines whether the MS16-032 update is installed on systems from Vista through Windows 10. It
 * uses the same row layout and KB-list rule as the other bulletin checkers. Unlike them, it lists
 * Windows 10 release ids, so such systems can be applicable.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SysVulnCheck.PatchesCheckers
{
    class MS16_032_Checker : VulnChecker
    {
        private List<string> _all_kbs;

        public MS16_032_Checker(DataRow row, OsInfo os_info)
        {
            _row = row;
            _row["name"] = "CVE-2016-0099";
            _row["codename"] = "?";
            _row["security_bulletin"] = "MS16-032";
            _row["affected_file"] = "?";
            _row["detected_ver"] = "?";
            _row["expected_ver"] = "?";
            _row["patched"] = "?";
            _row["applicable"] = "?";
            

            _os_info = os_info;

            //ref1 - https://docs.microsoft.com/en-us/security-updates/SecurityBulletins/2016/MS16-032
            _names_affected = new string[] { "Vista", "2008", "Windows 7", "2008 R2", "2012", "Windows 8.1", "2012 R2", "Windows 10" };
            // is_applicable compares these exactly with os_release_id and os_build_number. For
            // example, a Windows 10 system with release id 1511 stays applicable. One reporting
            // 1607, with no listed build number, is marked "false".
            _versions_affected = new string[] { "1507", "1511" };
            //ref2 - https://www.zerodayinitiative.com/advisories/ZDI-16-040/
            _all_kbs = os_info.kbs;
        }


        protected override DataRow create_row()
        {
            // Any one of the five KBs is enough for "true", and the order of the list has no
            // effect on the result.
            if (isKBInstalled(_all_kbs, _kb_patches))
                _row["patched"] = "true";
            else
                _row["patched"] = "false";

            //Add '?' if ProdInfo is unknown
            if (!_all_kbs.Any())
                _row["patched"] = "?";

            return _row;
        }
        private static readonly List<string> _kb_patches = new List<string>() {
            //https://docs.microsoft.com/en-us/security-updates/SecurityBulletins/2016/ms16-032
            /*
             * 17763 - Windows Server 2012 R2, Windows 8.1, Vista Security
             * KB3139914
             * KB3140745
             */
            "KB3139914",
            "KB3140745",
            /*
             * 14393 - Windows Server 2016 (TH, 1 comp for Win Server versions)
             * KB3140768
             */
            "KB3140768",
            /*
             * 10586 - Windows 10 TH
             * KB3135174
             */
            "KB3135174",
            /*
             * 7601 - Windows 7, Win Server 2008(R2)
             * KB3140743
             */
            "KB3140743"
        };
    }
}
