using System;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;
using Microsoft.Win32;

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
            // Environment.OSVersion reports 6.2 on Windows 8.1 and later, so the version comes from the registry.
            string os_version = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "productName", "").ToString() + " " +
                Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber", "").ToString();
            NTInfoDT.Rows.Add(version, Environment.MachineName, Environment.UserName, os_version, admin);

            ResultObjectDataSet.Tables.Add(NTInfoDT);
            return ResultObjectDataSet;
        }

        public override string getDescription()
        {
            return base.getDescription() + ", SystemInfoCollector";
        }
    }
}
