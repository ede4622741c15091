/*
 * Follows the same pattern as the MS08-067 check, but for bulletin MS08-068. It sets fixed row
 * values and the affected OS names, and derives a patched result from the two KBs in _kb_patches.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SysVulnCheck.PatchesCheckers
{
    class MS08_068_Checker : VulnChecker
    {
        private List<string> _all_kbs;

        public MS08_068_Checker(DataRow row, OsInfo os_info)
        {
            _row = row;
            _row["name"] = "CVE-2008-4037";
            _row["codename"] = "?";
            _row["security_bulletin"] = "MS08-068";
            _row["affected_file"] = "?";
            _row["detected_ver"] = "?";
            _row["expected_ver"] = "?";
            _row["patched"] = "?";
            _row["applicable"] = "?";

            _os_info = os_info;

            //ref1 - https://docs.microsoft.com/en-us/security-updates/SecurityBulletins/2008/ms08-068
            _names_affected = new string[] { "Windows XP", "2003", "Vista", "2008"};
            // Names are matched by substring, so "2008" also matches a "2008 R2" system.
            // is_applicable then forces "false" for it because "2008 R2" is absent from the names.
            _versions_affected = new string[] {};
            //ref2 - https://www.zerodayinitiative.com/advisories/ZDI-08-068/

            _all_kbs = os_info.kbs;
        }


        protected override DataRow create_row()
        {
            // Finding either KB in os_info.kbs gives "true". An empty list yields "?", because the
            // check below runs last and overrides.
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
             *  All MS08-068 previous KBs
             *  Ref - https://technet.microsoft.com/en-us/library/security/ms08-068.aspx
             */
            "KB957097",
            "KB978251"
        };
    }
}
