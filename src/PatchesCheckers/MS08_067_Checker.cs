/*
 * Checks whether the MS08-067 update is present. The constructor fills the result row with fixed
 * identifiers and "?" placeholders and sets the affected OS names.
 * VulnChecker.checkForVulnerability calls create_row only when is_applicable returns "true", and
 * create_row sets "patched" from the installed KB list.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SysVulnCheck.PatchesCheckers
{
    class MS08_067_Checker : VulnChecker
    {
        private List<string> _all_kbs;

        public MS08_067_Checker(DataRow row, OsInfo os_info)
        {
            _row = row;
            _row["name"] = "CVE-2008-4250";
            _row["codename"] = "?";
            _row["security_bulletin"] = "MS08-067";
            _row["affected_file"] = "?";
            _row["detected_ver"] = "?";
            _row["expected_ver"] = "?";
            _row["patched"] = "?";
            _row["applicable"] = "?";

            _os_info = os_info;

            //ref1 - https://docs.microsoft.com/en-us/security-updates/SecurityBulletins/2008/ms08-067
            _names_affected = new string[] { "Windows XP", "2003", "Vista", "2008"};
            // With this array empty, is_applicable marks as not applicable any OS name containing
            // "Windows 10" or "Server" but neither "2008" nor "2012".
            _versions_affected = new string[] {};
            //ref2 - https://www.zerodayinitiative.com/advisories/ZDI-08-067/

            _all_kbs = os_info.kbs;
        }


        protected override DataRow create_row()
        {
            // The listed KB matches by exact, case-sensitive string equality. When no KBs are
            // known at all, the later check overrides the result with "?".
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
             *  All MS08-067 previous KBs
             *  Ref - https://technet.microsoft.com/en-us/library/security/ms08-067.aspx
             */
            "KB958644"
        };
    }
}
