using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Management;
using Microsoft.Win32;

namespace SysVulnCheck.PatchesCheckers
{
    /// <summary>
    /// Base class for one vulnerability row: it fills "applicable" first and runs the subclass
    /// check only when that is "true".
    /// </summary>
    abstract class VulnChecker
    {
        protected DataRow _row;
        protected OsInfo _os_info;
        //os affected ex. {"win 2008", "win vista"}
        protected string[] _names_affected;
        //version of affected os ex. {"v1607", "v1803"}
        protected string[] _versions_affected;

        /*
         * create_row() can be overriden optionally in the child class for module specific checks,
         * in case when base class functionality is not enough.
         */
        protected abstract DataRow create_row();

        /// <summary>
        /// Always returns the row, even on failure, so the caller always gets one row for each
        /// check.
        /// </summary>
        public DataRow checkForVulnerability()
        {
            string applicable = is_applicable();
            _row["applicable"] = applicable;

            // A "false" or "?" applicability skips create_row, and "patched" keeps its constructor
            // value.
            if (applicable != "true")
                return _row;
            try
            {
                // Any exception from the subclass check is logged and stored in "debug1" instead
                // of stopping the scan.
                return create_row();
            }
            catch (Exception e)
            {
                Trace.WriteLine("ERROR: VulnChecker: " + e.GetType().Name + ": " + e.Message + "\r\n" + e.StackTrace);
                _row["debug1"] = e.GetType().Name + ": " + e.Message + "\r\n" + e.StackTrace;
                return _row;
            }
        }

        /// <summary>
        /// Returns "true" or "false" from the OS name, release ID and build number; the starting
        /// "?" is always overwritten.
        /// </summary>
        private string is_applicable()
        {
            string is_applicable = "?"; //no true or false value can be returned for ProdInfo because it was created just to inform
            //whether SOLVEREN supports the OS (version or code name like 2008 R2) on which the app is run on

            //check OS
            //ex. _names_affected = {"vista", "2008"}
            if (_names_affected.Any((_os_info.os_name.Contains)))
                is_applicable = "true";
            else
                is_applicable = "false";

            // Windows 10 and Server names other than 2008 and 2012 also need a matching release ID
            // or build number.
            if (_os_info.os_name.Contains("Windows 10") || _os_info.os_name.Contains("Server"))
                if (!_os_info.os_name.Contains("2008") && !_os_info.os_name.Contains("2012") &&
                    !Array.Exists(_versions_affected, element => element == _os_info.os_release_id) &&
                    !Array.Exists(_versions_affected, element => element == _os_info.os_build_number))
                    is_applicable = "false";

            // Workaround since 2008 R2 actually contains 2008 in os name
            if (_os_info.os_name.Contains("2008 R2") && !_names_affected.Contains("2008 R2"))
                is_applicable = "false";
            else if (_os_info.os_name.Contains("2008") && !_os_info.os_name.Contains("2008 R2") && !_names_affected.Contains("2008"))
                is_applicable = "false";

            if (_os_info.os_name.Contains("2012 R2") && !_names_affected.Contains("2012 R2"))
                is_applicable = "false";
            else if (_os_info.os_name.Contains("2012") && !_os_info.os_name.Contains("2012 R2") && !_names_affected.Contains("2012"))
                is_applicable = "false";

            // Small Business and Embedded editions count only when the list names them.
            if (_os_info.os_name.Contains("Small Business") && !_names_affected.Contains("Small Business"))
                is_applicable = "false";

            if (_os_info.os_name.Contains("Embedded") && !_names_affected.Contains("Embedded"))
                is_applicable = "false";

            return is_applicable;
        }

        /// <summary>
        /// Builds the version from the product major and minor parts with the file build and
        /// private parts.
        /// </summary>
        protected string get_file_version(string fileName)
        {
            FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(fileName);
            /*
             * Because we want version as defined in SOLVEREN
             */
            return fileVersion.ProductMajorPart.ToString() + "." + fileVersion.ProductMinorPart.ToString() + "." +
                   fileVersion.FileBuildPart.ToString() + "." + fileVersion.FilePrivatePart.ToString();
        }

        /// <summary>
        /// Returns true when detected_v is bigger than expected_v, and also when the two are equal.
        /// </summary>
        protected bool isBiggerOrEqual(Version detected_v, Version expected_v)
        {
            return detected_v.CompareTo(expected_v) >= 0;
        }

        /// <summary>
        /// The range is half-open: it includes the lower bound and excludes the upper bound.
        /// </summary>
        protected bool isInRange(Version detected_v, Version lower_v, Version upper_v)
        {
            int retval_lower_v = detected_v.CompareTo(lower_v);
            int retval_upper_v = detected_v.CompareTo(upper_v);
            if (retval_lower_v >= 0 && retval_upper_v < 0)
                return true;
            return false;
        }

        /// <summary>
        /// The rule of SIGRedChecker and ZerologonChecker: "?" with no installed updates, "true"
        /// when a listed KB is installed, "false" when the newest security update is older than the
        /// cutoff (yyyyMMdd), else "true" from five security updates on or after it and "?" below.
        /// </summary>
        protected string patched_by_kbs_and_cutoff(List<string> kb_patches, string cutoff)
        {
            if (!_os_info.kbs.Any())
                return "?";
            if (isKBInstalled(_os_info.kbs, kb_patches))
                return "true";

            DateTime cutoff_date = DateTime.ParseExact(cutoff, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
            if (DateTime.Compare(_os_info.last_security_update, cutoff_date) < 0)
                return "false";
            if (_os_info.security_patches.Values.Count(date => DateTime.Compare(date, cutoff_date) >= 0) >= 5)
                return "true";
            return "?";
        }

        /// <summary>
        /// Whether Exchange Server is installed: one of the versions' Setup keys exists (v15 is
        /// Exchange 2013 to 2019, v14 Exchange 2010).
        /// </summary>
        protected bool isExchangeInstalled(params string[] versions)
        {
            return versions.Any(version => Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\ExchangeServer\" + version + @"\Setup") != null);
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "kb958644" would not match "KB958644".
        /// </summary>
        protected bool isKBInstalled(List<string> kbs, List<string> kb_patches)
        {
            if (kb_patches.Intersect(kbs).Any())
                return true;
            return false;
        }
    }
}
