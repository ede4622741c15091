/*
 * Runs an encoded PowerShell command and turns each output line that contains a KB number into a
 * row of a PendingUpdates table added to the decorated result's DataSet. runPws starts the process
 * and returns its output, or its error text on a nonzero exit, and parsePws filters the lines. If
 * the process cannot be run, the exception is traced and the DataSet is returned without the
 * table.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace SysVulnCheck.Decorators
{
    class PendingUSearcher : ResultObjectDecor
    {
        public PendingUSearcher(ResultObject resultToBeDecorated)
              : base(resultToBeDecorated)
        {
        }

        public override DataSet getResultDataSet()
        {
            DataSet dataSet = base.getResultDataSet();
            Trace.WriteLine("PendingUSearcher");
            Console.WriteLine("Looking for pending system updates...");
            string result;
            DataTable pendingU;
            
            try
            {
                result = runPws();
            }
            catch(Exception ex)
            {
                Trace.WriteLine("ERROR: PendingUSearcher: " + ex.GetType().Name + ": " + ex.Message);
                return dataSet;
            }
            // parsePws is outside the try and returns a table even when no line matched, so an
            // empty PendingUpdates table is still added.
            pendingU = parsePws(result);

            if (pendingU != null)
            {
                dataSet.Tables.Add(pendingU);
            }

            return dataSet;
        }

        private string runPws()
        {
            Process proc = new Process();
            ProcessStartInfo startin = new ProcessStartInfo();
            // The -enc switch takes Base64 of UTF-16LE script text, so the script is passed as one
            // argument without shell quoting.
            startin.Arguments = "-enc QAAoACgATgBlAHcALQBPAGIAagBlAGMAdAAgAC0AQwBvAG0ATwBiAGoAZQBjAHQAIABNAGkAYwByAG8AcwBvAGYAdAAuAFUAcABkAGEAdABlAC4AUwBlAHMAcwBpAG8AbgApAC4AQwByAGUAYQB0AGUAdQBwAGQAYQB0AGUAUwBlAGEAcgBjAGgAZQByACgAKQAuAFMAZQBhAHIAYwBoACgAJwBJAHMASABpAGQAZABlAG4APQAwACAAYQBuAGQAIABJAHMASQBuAHMAdABhAGwAbABlAGQAPQAwACcAKQAuAFUAcABkAGEAdABlAHMAKQB8ACAAUwBlAGwAZQBjAHQALQBPAGIAagBlAGMAdAAgAFQAaQB0AGwAZQA=";
            startin.FileName = Environment.GetEnvironmentVariable("windir") + @"\System32\WindowsPowerShell\v1.0\powershell.exe";
            startin.UseShellExecute = false;
            startin.WindowStyle = ProcessWindowStyle.Hidden;
            startin.RedirectStandardInput = true;
            startin.RedirectStandardOutput = true;
            startin.RedirectStandardError = true;

            proc.StartInfo = startin;
            proc.Start();
            System.IO.StreamReader outputStream = proc.StandardOutput;
            System.IO.StreamReader errorStream = proc.StandardError;
            // Closing the redirected standard input gives PowerShell end-of-input, so it cannot
            // sit waiting for console input.
            proc.StandardInput.Flush();
            proc.StandardInput.Close();
            
            string output = outputStream.ReadToEnd();
            proc.WaitForExit();
            int status = proc.ExitCode;
            if (status != 0)
            {
                string error = errorStream.ReadToEnd();
                Trace.WriteLine("ERROR: powershell: " + error + output + "return:" + status);
                // The error text is returned in place of output and goes through the same KB
                // filter in parsePws.
                return error;
            }
            return output;
        }

        private DataTable parsePws(string output)
        {
            DataTable dt = new DataTable("PendingUpdates");
            dt.Columns.Add("update", typeof(string));
            
            String[] lines = Regex.Split(output, "\r\n");
            foreach (string line in lines)
            {
                // The whole line is kept, not just the match. A line like "Security Update
                // (KB123456)" becomes one row, and lines without KB followed by digits are
                // dropped.
                if (Regex.IsMatch(line, @"KB[0-9]+"))
                {
                    dt.Rows.Add(new object[] { line });
                }
            }
            return dt;
        }
    }
}
