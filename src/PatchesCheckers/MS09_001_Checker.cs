/*
 * Reports the MS09-001 patch state for three CVEs in one row. The constructor presets the
 * identifiers, "?" placeholders and affected OS names, and create_row marks "patched" from a
 * single KB.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SysVulnCheck.PatchesCheckers
{
    class MS09_001_Checker : VulnChecker
    {
        private List<string> _all_kbs;

        public MS09_001_Checker(DataRow row, OsInfo os_info)
        {
            _row = row;
            // All three CVE identifiers share one row as a single comma-separated string.
            _row["name"] = "CVE-2008-4834, CVE-2008-4835, CVE-2008-4114";
            _row["codename"] = "?";
            _row["security_bulletin"] = "MS09-001";
            _row["affected_file"] = "?";
            _row["detected_ver"] = "?";
            _row["expected_ver"] = "?";
            _row["patched"] = "?";
            _row["applicable"] = "?";

            _os_info = os_info;

            //ref1 - https://docs.microsoft.com/en-us/security-updates/SecurityBulletins/2009/ms09-001
            _names_affected = new string[] { "Windows XP", "2003", "Vista", "2008" };
            // Names use case-sensitive substring matching. An os_name containing "Windows XP" or
            // "Vista" makes the check applicable unless a later rule in is_applicable clears it.
            _versions_affected = new string[] {};
            //ref2 - https://www.zerodayinitiative.com/advisories/ZDI-08-058/
            //ref3 - https://www.zerodayinitiative.com/advisories/ZDI-08-098/
            //ref4 - https://www.zerodayinitiative.com/advisories/ZDI-08-097/

            _all_kbs = os_info.kbs;
        }


        protected override DataRow create_row()
        {
            // The empty-list check runs after this, so "?" replaces "false" when nothing is known
            // about installed updates.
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
            /*
             *  All MS09-001 previous KBs
             *  Ref - https://technet.microsoft.com/en-us/library/security/ms09-001.aspx
             */
            "KB958687"
        };
    }
}
