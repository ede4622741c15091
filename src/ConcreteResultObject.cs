using System;
using System.Collections.Generic;
using System.Data;

namespace SysVulnCheck
{
    /// <summary>
    /// The innermost result that all decorators wrap: it holds the command-line arguments and the
    /// list of applications found, and hands out the DataSet that the decorators fill.
    /// </summary>
    class ConcreteResultObject : ResultObject
    {
        private string[] _cmdArgs;
        private List<string> _necessary_apps = new List<string>();

        public string[] cmdArgs
        {
            get { return _cmdArgs; }
            set { _cmdArgs = value; }
        }

        public List<string> necessaryApps
        {
            get { return _necessary_apps; }
            set { _necessary_apps = value; }
        }

        public DataSet getResultDataSet()
        {
            return new DataSet();
        }

        public String getDescription()
        {
            return typeof(ConcreteResultObject).Name;
        }

        /// <summary>
        /// The plain result holds no files of its own.
        /// </summary>
        public void dumpFiles(string target_dir)
        {
        }
    }
}
