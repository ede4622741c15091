/*
 * Queries the mrxsmb10 service with sc.exe and records in a one-row Smb1Check table whether the
 * output shows RUNNING, appending that table to the decorated result's DataSet. Exceptions from
 * starting the process or parsing are not caught here and reach the caller.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace SysVulnCheck.Decorators
{
    class Smb1Check : ResultObjectDecor
    {
        public Smb1Check(ResultObject resultToBeDecorated)
              : base(resultToBeDecorated)
        {
        }

        public override DataSet getResultDataSet()
        {
            DataSet dataSet = base.getResultDataSet();
            Trace.WriteLine("Smb1Check");
            Console.WriteLine("Running Smb1Check...");
            string result = runSc();
            DataTable smb1Table = parseSc(result);

            if (smb1Table != null)
            {
                dataSet.Tables.Add(smb1Table);
            }

            return dataSet;
        }

        private string runSc()
        {
            Process proc = new Process();
            ProcessStartInfo startin = new ProcessStartInfo();
            startin.Arguments = "query mrxsmb10";
            startin.FileName = Environment.GetEnvironmentVariable("windir") + @"\System32\sc.exe";
            startin.UseShellExecute = false;
            startin.WindowStyle = ProcessWindowStyle.Hidden;
            startin.RedirectStandardInput = true;
            startin.RedirectStandardOutput = true;
            startin.RedirectStandardError = true;

            proc.StartInfo = startin;
            proc.Start();
            System.IO.StreamReader outputStream = proc.StandardOutput;
            System.IO.StreamReader errorStream = proc.StandardError;

            string output = outputStream.ReadToEnd();
            proc.WaitForExit();
            int status = proc.ExitCode;
            // Exit code 1060, the Windows error for a service that does not exist, is accepted
            // like 0, so an absent service yields its output and a "no" row. Other nonzero codes
            // return the error text.
            if (status != 1060 && status != 0)
            {
                string error = errorStream.ReadToEnd();
                Trace.WriteLine("ERROR: sc: " + error + output + "return:" + status);
                return error;
            }
            return output;
        }

        private DataTable parseSc(string output)
        {
            DataTable dt = new DataTable("Smb1Check");
            dt.Columns.Add("detected", typeof(string));
            // Any occurrence of RUNNING counts, whether in the output or in returned error text.
            // Everything else, including empty text, records "no", so the table always has exactly
            // one row.
            if(Regex.IsMatch(output, "RUNNING", RegexOptions.Multiline))
            {
                dt.Rows.Add(new object[] { "yes" });
            }
            else
            {
                dt.Rows.Add(new object[] { "no" });
            }
            return dt;
        }
    }
}
