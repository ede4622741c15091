/*
 * Holds the operating system's identity and patch data: name, build number, and release id. It
 * also keeps a list of KB strings, a map from patch name to DateTime, and the date of the last
 * security update. All values come in through the constructor and can be replaced later through
 * get/set properties. The class does no parsing or checks of its own.
 */
using System.Collections.Generic;
using System;

namespace SysVulnCheck
{
    class OsInfo
    {
        private string _os_name;
        private string _os_build_number;
        private string _os_release_id;
        private DateTime _last_security_update;

        private List<string> _kbs;
        private Dictionary<string, DateTime> _security_patches;

        /// <summary>
        /// Stores each argument as given. The list and the dictionary are kept by reference, so
        /// later changes the caller makes to them show through this object. last_security_update is
        /// stored separately and is not computed here from security_patches.
        /// </summary>
        public OsInfo (string os_name, string os_build_number, string os_release_id, List<string> kbs, Dictionary<string, DateTime> security_patches, DateTime last_security_update){

            _os_name = os_name;
            _os_build_number = os_build_number;
            _os_release_id = os_release_id;
            
            _kbs = kbs;
            _security_patches = security_patches;
            _last_security_update = last_security_update;
        }

        public string os_name
        {
            get { return _os_name; }
            set { _os_name = value; }
        }

        public string os_build_number
        {
            get { return _os_build_number; }
            set { _os_build_number = value; }
        }

        public string os_release_id
        {
            get { return _os_release_id; }
            set { _os_release_id = value; }
        }

        public DateTime last_security_update
        {
            get { return _last_security_update; }
            set { _last_security_update = value; }
        }

        public List<string> kbs
        {
            get { return _kbs; }
            set { _kbs = value; }
        }

        public Dictionary<string, DateTime> security_patches
        {
            get { return _security_patches; }
            set { _security_patches = value; }
        }

    }

}
