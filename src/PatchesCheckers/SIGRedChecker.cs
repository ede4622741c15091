using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace SysVulnCheck.PatchesCheckers
{
    /// <summary>
    /// Decides patch state from known fixing KBs, and failing those from how many security updates
    /// were installed on or after the cutoff date.
    /// </summary>
    class SIGRedChecker : VulnChecker
    {
        private List<string> _all_kbs;

        public SIGRedChecker(DataRow row, OsInfo os_info)
        {
            _row = row;
            _row["name"] = "CVE-2020-1350";
            _row["codename"] = "SIGRed";
            _row["security_bulletin"] = "?";
            _row["affected_file"] = "?";
            _row["detected_ver"] = "?";
            _row["expected_ver"] = "?";
            _row["patched"] = "?";
            _row["applicable"] = "?";

            _os_info = os_info;

            //ref1 - https://support.microsoft.com/en-us/help/4569509/windows-dns-server-remote-code-execution-vulnerability
            //ref2 - https://www.zerodayinitiative.com/blog/2020/7/14/cve-2020-1350-remote-code-execution-in-windows-dns-through-a-signred
            _names_affected = new string[] { "2008", "2008 R2", "2012", "2012 R2", "Server" };
            // On Windows 10 and Server names other than 2008 and 2012, the check applies only when
            // the release ID or build number is one of these.
            _versions_affected = new string[] { "1607", "1809", "1903", "1909", "2004" };
            
            _all_kbs = os_info.kbs;
        }

        protected override DataRow create_row()
        {
            // An empty update list leaves nothing to compare, so the result is "?" before the KB
            // or date tests run.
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
            DateTime date_last_installed_supp_w_new_upd = DateTime.ParseExact("20200714", "yyyyMMdd", CultureInfo.InvariantCulture);

            // Any single listed KB is enough for "true", whatever the dates say.
            if (isKBInstalled(_all_kbs, _kb_patches))
                _row["patched"] = "true";
            else
            {
                // If the newest security update is older than the cutoff, no later fix can be
                // present, so the result is "false".
                if (DateTime.Compare(_os_info.last_security_update, date_last_installed_supp_w_new_upd) < 0)
                    _row["patched"] = "false";
                else
                {
                    // Counts security updates dated on or after the cutoff; an update dated on the
                    // cutoff day itself counts too.
                    int supp_upd_installed = 0;
                    foreach (KeyValuePair<String, DateTime> target in _os_info.security_patches)
                        if (DateTime.Compare(target.Value, date_last_installed_supp_w_new_upd) >= 0)
                            supp_upd_installed += 1;

                    // Five or more recent security updates are taken as the fix being in place;
                    // fewer leave the answer as "?". For example, 4 updates dated after the cutoff
                    // give "?" and 5 give "true".
                    if (supp_upd_installed >= 5)
                        _row["patched"] = "true";
                    else if (supp_upd_installed < 5)
                        _row["patched"] = "?";
                }
            }

            return _row;
        }


        /// <summary>
        /// The list is matched as a flat set, so its order and the per-OS comments do not affect
        /// the result.
        /// </summary>
        private static readonly List<string> _kb_patches = new List<string>() {
            /*
             *All CVE-2020-1350 previous KBs
             *Ref - https://support.microsoft.com/en-us/help/4569509/windows-dns-server-remote-code-execution-vulnerability
             */
            /*
             * Windows Embedded POSReady 2009 (10.0.17763.1252)
             * Month Year KB Article Resolves 
             * ### August 2020 KB4565536 CVE-2020-1350 
             */
            "KB4565536", /* 17763.1339 */
            /*
             * Windows Server 2019 (10.0.17763.1339)
             * Windows Server, version 1809 (10.0.17763.1339)
             * Month Year KB Article Resolves 
             * August 2020 KB4565529 CVE-2020-1350
             */
            "KB4565529", /* 17763.1339 */
            /*
             * Windows Server 2016 (10.0.14393.3632)
             * Month Year KB Article Resolves 
             * August 2020 KB4565524 CVE-2020-1350
             */
            "KB4565524", /* 14393.3632 */
            "KB4565539", /* 14393.3630 */
            "KB4565537", /* 14393.3628 */
            "KB4565535", /* 14393.3626 */
            "KB4565541", /* 14393.3629 */
            "KB4565540", /* 14393.3631 */

            /*
             * Windows Server, version 1903 (10.0.18362.1016)
             * Windows Server, version 1909 (10.0.18363.1016)
             * Month Year KB Article Resolves 
             * ### August 2020 KB4565511 CVE-2020-1350
             */
            "KB4565511", /* 18363.1198 */

            /*
             * Windows Server 2004 (10.0.19041.508)
             * Month Year KB Article Resolves 
             * ### August 2020 KB4558998 CVE-2020-1349
             */
            "KB4558998", /* 19041.508 */

            /*
             * Windows Server 2008 SP2 (10.0.6003.23048)
             * Month Year KB Article Resolves 
             * ### August 2020 KB4565483 CVE-2020-1066 CVE-2020-1239 CVE-2020-1296 CVE-2020-1298 CVE-2020-1301 CVE-2020-1334 
             * CVE-2020-1337 CVE-2020-1353 CVE-2020-1354 CVE-2020-1360 CVE-2020-1464 CVE-2020-1465 CVE-2020-1466 CVE-2020-1467 
             * CVE-2020-1468 CVE-2020-1471 CVE-2020-1473 CVE-2020-1474 CVE-2020-1480 CVE-2020-1507 CVE-2020-1511 CVE-2020-1513 
             * CVE-2020-1514 CVE-2020-1516
             */
            "KB4565483", /* 18363.959 */

            /*
             * Windows Server 2008 R2 SP1 (10.0.7601.25669)
             * Month Year KB Article Resolves 
             * ### August 2020 KB4565503 CVE-2020-1066 CVE-2020-1239 CVE-2020-1296 CVE-2020-1298 CVE-2020-1301 CVE-2020-1334 
             * CVE-2020-1337 CVE-2020-1353 CVE-2020-1354 CVE-2020-1359 CVE-2020-1360 CVE-2020-1464 CVE-2020-1465 CVE-2020-1466 
             * CVE-2020-1467 CVE-2020-1468 CVE-2020-1471 CVE-2020-1473 CVE-2020-1474 CVE-2020-1480 CVE-2020-1507 CVE-2020-1511 
             * CVE-2020-1513 CVE-2020-1514 CVE-2020-1516 CVE-2020-1518 CVE-2020-1530 ### September 2020 KB4571730 CVE-2020-0683
             * CVE-2020-1047 CVE-2020-1149 CVE-2020-1381 CVE-2020-1407 CVE-2020-1529 CVE-2020-1533 CVE-2020-1540 CVE-2020-1541 
             * CVE-2020-1550 CVE-2020-1621 CVE-2020-1644 CVE-2020-1646
             */
            "KB4565503", /* 7601.25669 */
            "KB4571730", /* 7601.25682 */
            /*
             * Windows Server 2012 (10.0.9200.22849) CVE-2020-0683, Windows 8.1 (10.0.9600.19901), 
             * Windows RT 8.1 (10.0.19901.281), Windows Server 2012 R2 (10.0.9600.19996) CVE-2020-0683, 
             * Windows Server 2012 (10.0.9200.22849)
             * Month Year KB Article Resolves 
             * ### September 2020 KB4577064 CVE-2020-1380 CVE-2020-1532 ### August 2020 KB4571729 CVE-2020-1042 CVE-2020-1053 CVE-2020-1056 
             * CVE-2020-1066 CVE-2020-1092 CVE-2020-1122 CVE-2020-1123 CVE-2020-1142 CVE-2020-1240 CVE-2020-1250 CVE-2020-1251 CVE-2020-1254 
             * CVE-2020-1296 CVE-2020-1301 CVE-2020-1337 CVE-2020-1345 CVE-2020-1348 CVE-2020-1359 CVE-2020-1360 CVE-2020-1362 CVE-2020-1363 
             * CVE-2020-1364 CVE-2020-1397 CVE-2020-1411 CVE-2020-1413 CVE-2020-1417 CVE-2020-1430 CVE-2020-1464 CVE-2020-1466 CVE-2020-1468 
             * CVE-2020-1474 CVE-2020-1475 CVE-2020-1483 CVE-2020-1507 CVE-2020-1512 CVE-2020-1513 CVE-2020-1530 CVE-2020-1635 CVE-2020-1638 
             * CVE-2020-1643
             */
            "KB4577064", /* 9600.19963 */
            "KB4571729", /* 9600.19945 */
            /*
             * Windows Server 2012 (10.0.9200.22877) CVE-2020-0683, Windows Server 2012 R2 (10.0.9600.19917) CVE-2020-0683, 
             * Windows Server 2012 (10.0.9200.22877)
             * Month Year KB Article Resolves 
             * ### September 2020 KB4577051 CVE-2020-1380 CVE-2020-1532 ### August 2020 KB4571736 CVE-2020-0978 CVE-2020-1037 
             * CVE-2020-1056 CVE-2020-1251 CVE-2020-1291 CVE-2020-1294 CVE-2020-1337 CVE-2020-1360 CVE-2020-1362 CVE-2020-1364 
             * CVE-2020-1400 CVE-2020-1420 CVE-2020-1421 CVE-2020-1430 CVE-2020-1466 CVE-2020-1477 CVE-2020-1513 CVE-2020-1530 
             * CVE-2020-1543 CVE-2020-1544 CVE-2020-1547 CVE-2020-1548 CVE-2020-1597 CVE-2020-1600 CVE-2020-1610 CVE-2020-1612 
             * CVE-2020-1613 CVE-2020-1635 CVE-2020-1643
             */
            "KB4577051", /* 9600.19939 */
            "KB4571736",
            /*
             * Windows Server 2012 (10.0.9200.22913) CVE-2020-0683, Windows Server 2012 R2 (10.0.9600.19949) CVE-2020-0683, 
             * Windows Server 2012 (10.0.9200.22913)
             * Month Year KB Article Resolves 
             * ### September 2020 KB4577038 CVE-2020-1380 CVE-2020-1532 ### August 2020 KB4571703 CVE-2020-0978 CVE-2020-1037 
             * CVE-2020-1056 CVE-2020-1240 CVE-2020-1251 CVE-2020-1254 CVE-2020-1337 CVE-2020-1359 CVE-2020-1360 CVE-2020-1362 
             * CVE-2020-1364 CVE-2020-1400 CVE-2020-1411 CVE-2020-1413 CVE-2020-1420 CVE-2020-1421 CVE-2020-1430 CVE-2020-1478 
             * CVE-2020-1518 CVE-2020-1530 CVE-2020-1543 CVE-2020-1635
             */
            "KB4577038", /* 9600.19951 */
            "KB4571703",
            "KB4577066"
        };


    }
}
