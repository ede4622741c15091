using System;
using System.Configuration;
using System.IO;
using System.Net;

namespace SysVulnCheck
{
    /// <summary>
    /// Compares this build's version with the newest one named by the update information at the
    /// address in App.config's "UpdateInfoUrl" setting: its first line is the newest version, its
    /// second line the download link. Exceptions go to the caller.
    /// </summary>
    class VersionChecker
    {
        private string _version;
        private string _download_lnk = string.Empty;

        public VersionChecker(string version)
        {
            _version = version;
        }

        public string downloadLnk
        {
            get { return _download_lnk; }
        }

        public bool thisIsOldVersion()
        {
            string update_info;
            using (WebClient client = new WebClient())
            {
                update_info = client.DownloadString(ConfigurationManager.AppSettings["UpdateInfoUrl"]);
            }

            StringReader reader = new StringReader(update_info);
            Version newest_version = new Version(reader.ReadLine().Trim());
            _download_lnk = reader.ReadLine()?.Trim();

            return newest_version.CompareTo(new Version(_version)) > 0;
        }
    }
}
