using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SysVulnCheck.Decorators
{
    /// <summary>
    /// Decorator that, when a SQL Server was found or /sqlinst was given, runs read-only queries
    /// that show persistence on the server with sqlcmd and saves each one's output in the SQL_logs
    /// folder, which Program moves into the ZIP. It adds no table.
    /// </summary>
    class SqlPersistChecker : ResultObjectDecor
    {
        // File name (without .txt) and query; none of them takes a value.
        private static readonly Dictionary<string, string> _queries = new Dictionary<string, string>() {
            { "sql_agent_jobs", "SELECT j.name, j.enabled, j.date_created, j.date_modified, s.step_id, s.step_name, s.subsystem, s.command FROM msdb.dbo.sysjobs j JOIN msdb.dbo.sysjobsteps s ON j.job_id = s.job_id ORDER BY j.name, s.step_id" },
            { "sql_startup_procedures", "SELECT name, create_date, modify_date FROM master.sys.procedures WHERE OBJECTPROPERTY(object_id, 'ExecIsStartup') = 1" },
            { "sql_server_triggers", "SELECT t.name, t.is_disabled, t.create_date, t.modify_date, m.definition FROM master.sys.server_triggers t JOIN master.sys.server_sql_modules m ON t.object_id = m.object_id" },
            { "sql_clr_assemblies", "SELECT name, permission_set_desc, create_date, modify_date FROM master.sys.assemblies WHERE is_user_defined = 1" },
            { "sql_xp_cmdshell", "SELECT name, value, value_in_use FROM master.sys.configurations WHERE name = 'xp_cmdshell'" }
        };

        public SqlPersistChecker(ResultObject resultToBeDecorated)
              : base(resultToBeDecorated)
        {
        }

        public override DataSet getResultDataSet()
        {
            DataSet dataSet = base.getResultDataSet();
            Trace.WriteLine("SqlPersistChecker");
            Console.WriteLine("Checking SQL Server persistence...");

            // A later "/sqlinst:" overrides an earlier one; without it, a SQL Server found on this
            // machine is queried through the local default instance ".".
            string sql_instance = string.Empty;
            foreach (string arg in cmdArgs)
            {
                if (arg.StartsWith("/sqlinst:"))
                {
                    sql_instance = arg.Split(new char[] { ':' }, 2)[1];
                }
            }

            if (sql_instance.Length == 0)
            {
                if (!necessaryApps.Any())
                {
                    return dataSet;
                }
                sql_instance = ".";
            }

            string logs_dir = Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine) + @"\SQL_logs";
            Directory.CreateDirectory(logs_dir);

            // If sqlcmd cannot be started, the exception is traced and no further query is tried.
            try
            {
                foreach (KeyValuePair<string, string> query in _queries)
                {
                    File.WriteAllText(logs_dir + @"\" + query.Key + ".txt", runSqlcmd(sql_instance, query.Value));
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("ERROR: SqlPersistChecker: " + ex.GetType().Name + ": " + ex.Message);
            }

            return dataSet;
        }

        /// <summary>
        /// Starts sqlcmd from PATH with Windows authentication and returns its standard output.
        /// </summary>
        private string runSqlcmd(string sql_instance, string query)
        {
            Process proc = new Process();
            ProcessStartInfo startin = new ProcessStartInfo();
            startin.Arguments = "-S \"" + sql_instance + "\" -E -Q \"" + query + "\"";
            startin.FileName = "sqlcmd";
            startin.UseShellExecute = false;
            startin.WindowStyle = ProcessWindowStyle.Hidden;
            startin.RedirectStandardOutput = true;

            proc.StartInfo = startin;
            proc.Start();
            string output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            return output;
        }

        public override string getDescription()
        {
            return base.getDescription() + ", SqlPersistChecker";
        }
    }
}
