/*
 * Contract for result objects: command arguments, required applications, a results DataSet, a
 * description and dumping files to a directory.
 */
using System;
using System.Collections.Generic;
using System.Data;


namespace SysVulnCheck
{
    internal interface ResultObject
    {
        string[] cmdArgs { set; get; }
        List<string> necessaryApps { set; get; }

        DataSet getResultDataSet();
        String getDescription();

        void dumpFiles(string target_dir);
    }
}
