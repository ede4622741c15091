/*
 * Runs the Windows net accounts command and turns its password and lockout policy output into an
 * AccountsPolicy table, which is appended to the decorated result's DataSet. getResultDataSet
 * first takes the wrapped object's tables. runNet then captures the command's text, and parseNet
 * maps the colon-separated values onto nine columns by position. A parse exception is traced, and
 * the DataSet is returned without the policy table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace SysVulnCheck.Decorators
{
    class NetAccounts : ResultObjectDecor
    {
        public NetAccounts(ResultObject resultToBeDecorated)
              : base(resultToBeDecorated)
        {
        }

        public override DataSet getResultDataSet()
        {
            // The wrapped decorator's tables come first, so this table is added after whatever
            // earlier decorators in the chain collected.
            DataSet dataSet = base.getResultDataSet();
            Trace.WriteLine("collectingAccountsInfo");
            Console.WriteLine("Running 'net accounts' cmd...");

            // On a nonzero exit runNet returns the error stream text instead, and that text is
            // parsed like normal output.
            string result = runNet("accounts");
            DataTable netOutput = null;
            try
            {
                netOutput = parseNet(result);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("ERROR: netsh: parseNet: " + ex.GetType().Name + ": " + ex.Message + "\r\n" + ex.StackTrace);
            }

            // parseNet returns a table even when nothing matched, so a zero-row AccountsPolicy
            // table is still added; only an exception leaves it out.
            if (netOutput != null)
            {
                dataSet.Tables.Add(netOutput);
            }

            return dataSet;
        }

        private string runNet(string arguments)
        {
            Process proc = new Process();
            ProcessStartInfo startin = new ProcessStartInfo();
            startin.Arguments = arguments;
            startin.FileName = Environment.GetEnvironmentVariable("windir") + @"\System32\net.exe";
            startin.UseShellExecute = false;
            startin.WindowStyle = ProcessWindowStyle.Hidden;
            startin.RedirectStandardInput = true;
            startin.RedirectStandardOutput = true;
            startin.RedirectStandardError = true;
            proc.StartInfo = startin;
            proc.Start();
            System.IO.StreamReader outputStream = proc.StandardOutput;
            System.IO.StreamReader errorStream = proc.StandardError;
            // Standard output is read to the end before WaitForExit, and error output is read only
            // when the exit code is nonzero.
            string output = outputStream.ReadToEnd();
            proc.WaitForExit();
            if (proc.ExitCode != 0)
            {
                string error = errorStream.ReadToEnd();
                Trace.WriteLine("ERROR: net: " + error + output);
                return error;
            }
            return output;
        }

        private DataTable parseNet(string output)
        {
            DataTable dt = new DataTable("AccountsPolicy");
            dt.Columns.Add("force_logoff", typeof(string));
            dt.Columns.Add("min_passw_age", typeof(string));
            dt.Columns.Add("max_passw_age", typeof(string));
            dt.Columns.Add("min_passw_len", typeof(string));
            dt.Columns.Add("passw_history", typeof(string));
            dt.Columns.Add("lockout_th", typeof(string));
            dt.Columns.Add("lockout_d", typeof(string));
            dt.Columns.Add("lockout_obs", typeof(string));
            dt.Columns.Add("comp_role", typeof(string));

            String[] lines = Regex.Split(output, "\r\n");
            List<string> parts = new List<string>();

            foreach (string line in lines)
            {
                // Splitting with a limit of two keeps any later colons inside the value. For
                // example, "Force logoff: Never" gives "Never", and a line with no colon is
                // skipped.
                string[] label_value = line.Split(new char[] { ':' }, 2);
                if (label_value.Length == 2)
                {
                    parts.Add(label_value[1].Trim());
                }
                
            }

            // Values are mapped by position, so a row is written only when exactly nine labelled
            // lines were found; eight or ten leave the table empty.
            if (parts.Count == 9)
            {
                dt.Rows.Add(new object[]{
                        parts[0], parts[1], parts[2], parts[3], parts[4], parts[5], parts[6], parts[7], parts[8] });
            }
            return dt;
        }
    }
}
