using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace SysVulnCheck.PatchesCheckers
{
    /// <summary>
    /// Same decision rules as the SIGRed check, with a later cutoff date and its own KB list.
    /// </summary>
    class ZerologonChecker : VulnChecker
    {
        private List<string> _all_kbs;

        public ZerologonChecker(DataRow row, OsInfo os_info)
        {
            _row = row;
            _row["name"] = "CVE-2020-1472";
            _row["codename"] = "Zerologon";
            _row["security_bulletin"] = "?";
            _row["affected_file"] = "?";
            _row["detected_ver"] = "?";
            _row["expected_ver"] = "?";
            _row["patched"] = "?";
            _row["applicable"] = "?";

            _os_info = os_info;

            //ref1 - https://msrc-blog.microsoft.com/2020/09/11/sending-signals-about-netlogon/
            //ref2 - https://www.zerodayinitiative.com/blog/2020/9/16/cve-2020-1472-an-unauthenticated-domain-controller-compromise-in-microsoft-netlogon
            _names_affected = new string[] { "2008 R2", "2012", "2012 R2", "Server" };
            // On Windows 10 and Server names other than 2008 and 2012, only these release IDs or
            // build numbers make the check apply.
            _versions_affected = new string[] { "1607", "1809", "1903", "1909", "2004" };

            _all_kbs = os_info.kbs;
        }

        protected override DataRow create_row()
        {
            // An empty update list gives "?" before any KB or date test.
            if (!_all_kbs.Any())
            {
                /*
                 * If Evt Logs for some reason is empty or there is no KB for SSU January 2020 approx.
                 * Never the less ProdInfo is known
                 * Return '?' for 'installed'
                 */
                _row["patched"] = "?";
                return _row;
            }
            //New security update 
            DateTime date_last_installed_supp_w_new_upd = DateTime.ParseExact("20200811", "yyyyMMdd", CultureInfo.InvariantCulture);

            if (isKBInstalled(_all_kbs, _kb_patches))
                _row["patched"] = "true";
            else
            {
                // A newest security update older than the cutoff means "false".
                if (DateTime.Compare(_os_info.last_security_update, date_last_installed_supp_w_new_upd) < 0)
                    _row["patched"] = "false";
                else
                {
                    int supp_upd_installed = 0;
                    foreach (KeyValuePair<String, DateTime> target in _os_info.security_patches)
                        if (DateTime.Compare(target.Value, date_last_installed_supp_w_new_upd) >= 0)
                            supp_upd_installed += 1;

                    // Five or more updates on or after the cutoff count as patched, and fewer give
                    // "?". For example, 3 give "?" and 6 give "true".
                    if (supp_upd_installed >= 5)
                        _row["patched"] = "true";
                    else if (supp_upd_installed < 5)
                        _row["patched"] = "?";
                }
            }

            return _row;
        }


        /// <summary>
        /// Matched as an unordered set, so any one entry counts as patched.
        /// </summary>
        private static readonly List<string> _kb_patches = new List<string>() {
            /*
             * All CVE-2020-1472 previous KBs
             * Ref - https://support.microsoft.com/en-us/help/4572233/windows-netlogon-secure-channel-elevation-of-privilege-vulnerability
             */
            /*
             * Windows Server 2019 (10.0.17763.973)
             * Windows Server, version 1809 (10.0.17763.973)
             * Windows 10 for x64-based Systems (10.0.17763.973)
             * 2020-08 KB4571719 (OS Build 17763.973)
             * Release
             */
            "KB4571729",
            "KB4571719",
            /*
             * Windows Server 2016 (10.0.14393.3659)
             * Windows 10 Version 1607 for x64-based Systems (10.0.14393.3659)
             * 2020-08 KB4571736 (OS Builds 14393.3659)
             * Release
             */
            "KB4571736",
            /*
             * Windows Server 2019 (10.0.17763.1282)
             * Windows 10 Version 1809 for 32-bit Systems (10.0.10240.1282)
             * Windows 10 Version 1809 for x64-based Systems (10.0.17763.1282)
             * 2020-08 KB4571702 (OS Builds 17763.1282 and 10240.1282)
             * Release
             */
            "KB4571702",
            /*
             * Windows Server, version 1903 (10.0.18362.1016)
             * Windows Server, version 1909 (10.0.18363.1016)
             * 2020-08 KB4571703 (OS Builds 18362.1016 and 18363.1016)
             * Release
             */
            "KB4571703",
            /*
             * 2020-08 KB4571723 (OS Build 19041.264)
             * Release
             */
            "KB4571723",
            /*
             *  Windows 10 Version 1903 for 32-bit Systems (10.0.18362.997)
             *  Windows 10 Version 1909 for 32-bit Systems (10.0.18363.997)
             *  Windows 10 Version 1903 for ARM64-based Systems (10.0.18362.997)
             *  Windows 10 Version 1903 for x64-based Systems (10.0.18362.997)
             *  Windows 10 Version 1909 for ARM64-based Systems (10.0.18363.997)
             *  Windows 10 Version 1909 for x64-based Systems (10.0.18363.997)
             *  2020-08 KB4571694 (OS Builds 18362.997 and 18363.997)
             *  Release
             */
            "KB4571694",
            /*
             * Windows Server 2008 (10.0.6003.23198)
             * Windows Vista Service Pack 2 (6.0.6003.23198)
             * Windows Server 2008 for 32-bit Systems Service Pack 2 (6.0.6003.23198)
             * Windows Server 2008 for Itanium-Based Systems Service Pack 2 (6.0.6003.23198)
             * Windows Server 2008 for x64-based Systems Service Pack 2 (6.0.6003.23198)
             * 2020-08 KB4565349 (OS Builds 6.0.6003.20481, 10.0.6003.23198)
             */
            "KB4565349",
            /*
             * Windows 7 (6.1.7601.25692)
             * Windows 7 for 32-bit Systems Service Pack 1 (6.1.7601.25692)
             * Windows 7 for x64-based Systems Service Pack 1 (6.1.7601.25692)
             * Windows Server 2008 R2 (6.1.7601.25692)
             * Windows Server 2008 R2 for Itanium-Based Systems Service Pack 1 (6.1.7601.25692)
             * Windows Server 2008 R2 for x64-based Systems Service Pack 1 (6.1.7601.25692)
             * 2020-08 KB4565351 (OS Builds 6.1.7601.25545, 6.1.7601.25692)
             */
            "KB4565351",
            "KB4566782",
            /*
             * Windows Server 2012 (10.0.9200.22845)
             * Windows Server 2012 (6.2.9200.22845)
             * Windows 8 (6.2.9200.22845)
             * Windows 8 for 32-bit Systems (6.2.9200.22845)
             * Windows 8 for x64-based Systems (6.2.9200.22845)
             * Windows RT (6.2.9200.22845)
             * 2020-09 KB4577051 (OS Builds 6.2.9200.22839 and 6.2.9200.22845)
             */
            "KB4577051",
            /*
             * Windows Server 2012 (10.0.9200.22915)
             * Windows Server 2012 (6.2.9200.22915)
             * Windows 8 (6.2.9200.22915)
             * Windows 8 for 32-bit Systems (6.2.9200.22915)
             * Windows 8 for x64-based Systems (6.2.9200.22915)
             * Windows RT (6.2.9200.22915)
             * 2020-09 KB4577038 (OS Builds 6.2.9200.22913 and 6.2.9200.22915)
             */
            "KB4577038",
            /*
             * Windows Server 2012 R2 (6.3.9600.19951)
             * 2020-09 KB4577066 (OS Build 9600.19951)
             */
            "KB4577066",
            /*
             * Windows Server 2008 R2 for x64-based Systems Service Pack 1 (Server Core installation) (6.1.7601.26208)
             * Windows Server 2008 R2 for Itanium-Based Systems Service Pack 1 (with SSU) (6.1.7601.26208)
             * Windows Server 2008 R2 for Itanium-Based Systems Service Pack 1 (Server Core installation) (6.1.7601.26208)
             * Windows Server 2008 R2 for x64-based Systems Service Pack 1 (with SSU) (6.1.7601.26208)
             * Windows 7 for x64-based Systems Service Pack 1 (with SSU) (6.1.7601.26208)
             * Windows 7 for 32-bit Systems Service Pack 1 (with SSU) (6.1.7601.26208)
             * (No additional files)
             */
            "KB4578013"
        };


    }
}
