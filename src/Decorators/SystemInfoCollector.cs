using System;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;

namespace SysVulnCheck.Decorators
{
    /// <summary>
    /// Decorator that adds a "SystemInfo" table with one row: the program's version, the computer
    /// and user names, the OS version and whether the run has administrator rights.
    /// </summary>
    class SystemInfoCollector : ResultObjectDecor
    {
        public SystemInfoCollector(ResultObject resultToBeDecorated) : base(resultToBeDecorated)
        {
        }

        public override DataSet getResultDataSet()
        {
            DataSet ResultObjectDataSet = base.getResultDataSet();
            Trace.WriteLine("collectingSystemInfo");
            Console.WriteLine("Collecting system info...");

            DataTable NTInfoDT = new DataTable("SystemInfo");
            NTInfoDT.Columns.Add("esvc_version", typeof(String));
            NTInfoDT.Columns.Add("computer_name", typeof(String));
            NTInfoDT.Columns.Add("user_name", typeof(String));
            NTInfoDT.Columns.Add("os_version", typeof(String));
            NTInfoDT.Columns.Add("admin", typeof(bool));

            // Reports this assembly's version, not the host process's.
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            bool admin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            NTInfoDT.Rows.Add(version, Environment.MachineName, Environment.UserName, Environment.OSVersion.ToString(), admin);

            ResultObjectDataSet.Tables.Add(NTInfoDT);
            return ResultObjectDataSet;
        }

        public override string getDescription()
        {
            return base.getDescription() + ", SystemInfoCollector";
        }
    }
}
