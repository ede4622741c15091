/*
 * Extends a result object's data set with a one-row table that holds this program's assembly
 * version and the absolute log path taken from the /elc: command-line argument; the path is
 * resolved once at construction and reported each time the data set is built.
 */
using System;
using System.Data;
using System.IO;
using System.Management;
using System.Reflection;
using System.ServiceProcess;

namespace SysVulnCheck.Decorators
{
  class SystemInfoCollectorELC : ResultObjectDecor
  {
    private string _log_path;

    public SystemInfoCollectorELC(ResultObject resultToBeDecorated) : base(resultToBeDecorated)
    {
      // Every /elc: argument overwrites the previous one, so the last one wins.
      foreach (string s in base.cmdArgs) {
        if (s.StartsWith("/elc:")) {
          // Splitting into at most two parts keeps later colons in the path, e.g.
          // "/elc:C:\logs\a.log" yields "C:\logs\a.log".
          _log_path = s.Split(new char[] { ':' }, 2)[1];
        }
      }
      // A relative path resolves against the current directory at construction time.
      _log_path = System.IO.Path.GetFullPath(_log_path);
    }

    public override DataSet getResultDataSet()
    {
      // The wrapped object's tables come first, and this table is appended after them.
      DataSet ResultObjectDataSet = base.getResultDataSet();
      DataTable NTInfoELCDT = new DataTable("SystemInfoELC");
      NTInfoELCDT.Columns.Add("esvc_version", typeof(String));
      NTInfoELCDT.Columns.Add("log_path", typeof(String));

      string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
      NTInfoELCDT.Rows.Add(version, _log_path);

      ResultObjectDataSet.Tables.Add(NTInfoELCDT);
      return ResultObjectDataSet;
    }
  }
}
