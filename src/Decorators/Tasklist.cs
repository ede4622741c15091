/*
 * Runs tasklist.exe with verbose, header-less output and turns its text into a nine-column
 * Tasklist table added to the decorated result's DataSet. runTasklist captures the process output,
 * and parseTasklist splits each line into fields. If parsing throws, the table is left out and the
 * rest of the DataSet is returned unchanged.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;


namespace SysVulnCheck.Decorators
{
    class Tasklist : ResultObjectDecor
    {
        public Tasklist(ResultObject resultToBeDecorated)
            : base(resultToBeDecorated)
        {
        }

        public override DataSet getResultDataSet()
        {
            DataSet resultSet;
            resultSet = base.getResultDataSet();
            Trace.WriteLine("Tasklist");
            Console.WriteLine("Running Tasklist...");

            // Not wrapped in the try below, so an exception from starting tasklist.exe reaches the
            // caller.
            string output = runTasklist();

            DataTable tasklist_table = null;
            try
            {
                tasklist_table = parseTasklist(output);
            }
            catch (Exception e)
            {
                Trace.WriteLine("ERROR: Tasklist: " + e.GetType().Name + ": " + e.Message + "\r\n" + e.StackTrace);
            }

            // A parse exception leaves tasklist_table null, so only a fully parsed table is added.
            if (tasklist_table != null)
            {
                resultSet.Tables.Add(tasklist_table);
            }
            
            return resultSet;
        }


        private string runTasklist()
        {
            Process proc = new Process();
            ProcessStartInfo procStartInfo = new ProcessStartInfo();
            // /V adds the status, user name, CPU time and window title columns, and /NH drops the
            // header line, so every non-blank line is a process row.
            procStartInfo.Arguments = "/V /NH";
            // The path is built from windir, so the system copy of tasklist.exe is run.
            procStartInfo.FileName = System.Environment.GetEnvironmentVariable("windir")
                + @"\System32\tasklist.exe";
            procStartInfo.UseShellExecute = false;
            procStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            procStartInfo.RedirectStandardInput = true;
            procStartInfo.RedirectStandardOutput = true;
            procStartInfo.RedirectStandardError = true;
            proc.StartInfo = procStartInfo;
            proc.Start();

            // Get the output into a string
            System.IO.StreamReader sout = proc.StandardOutput;
            System.IO.StreamReader serr = proc.StandardError;
            // Stdout is read to the end before WaitForExit; waiting first could stall once the
            // output pipe's buffer fills.
            string result = sout.ReadToEnd();
            proc.WaitForExit();

            // On a nonzero exit code the error text is returned in place of the output and is then
            // parsed like normal output.
            if (proc.ExitCode != 0)
            {
                string error = serr.ReadToEnd();
                Trace.WriteLine("ERROR: Tasklist: " + error + result);
                return error;
            }

            return result;
        }

        /// <summary>
        /// Parses a string as a 9-column DataTabe. One of the lines may contain a space inside the username field
        /// </summary>
        private DataTable parseTasklist(String output)
        {
            DataTable tasklist = new DataTable("Tasklist");
            tasklist.Columns.Add("image_name", typeof(string));
            tasklist.Columns.Add("pid", typeof(string));
            tasklist.Columns.Add("session_name", typeof(string));
            tasklist.Columns.Add("session", typeof(string));
            tasklist.Columns.Add("mem_usage", typeof(string));
            tasklist.Columns.Add("status", typeof(string));
            tasklist.Columns.Add("user_name", typeof(string));
            tasklist.Columns.Add("cpu_time", typeof(string));
            tasklist.Columns.Add("window_title", typeof(string));

            // The output is split on CRLF; the text after the final line break gives an empty
            // line, which the column-count check below skips.
            string[] lines = Regex.Split(output, "\r\n");

            foreach (string line in lines)
            {
                // Fields are separated by runs of two or more spaces, and single spaces stay
                // inside a field. That is why PID and session name, memory and status, and CPU
                // time and window title arrive joined and are split apart below.
                string[] cols = Regex.Split(line, "\\s{2,}");
                if (cols.Length <= 1)
                {
                    continue;
                }
                // Last part is empty - remove
                if (cols.Last() == "")
                {
                    // A trailing run of padding spaces gives an empty last element; dropping it
                    // keeps the column count comparable.
                    Array.Resize(ref cols, cols.Length - 1);
                }

                string image_name = "";
                string pid = "";
                string session_name = "";
                string session = "";
                string mem_usage = "";
                string status = "";
                string user_name = "";
                string cpu_time = "";
                string window_title = "";
                string mem_unit = "";

                if (cols.Length == 6 || cols.Length == 7)
                {
                    image_name = cols[0];
                    session = cols[2];
                    user_name = cols[4];

                    string[] pidAndSessionName = cols[1].Split(new char[] { ' ' }, 2);
                    if(pidAndSessionName.Length == 2)
                    {
                        pid = pidAndSessionName[0];
                        session_name = pidAndSessionName[1];
                    }
                    else if(pidAndSessionName.Length == 1)
                    {
                        pid = cols[1];
                        // When no session name follows the PID, a single space is stored, so the
                        // unknown-format check below does not flag this field.
                        session_name = " ";
                    }

                    string[] cpuTimeAndTitle = cols[5].Split(new char[] { ' ' }, 2);
                    if(cpuTimeAndTitle.Length == 2)
                    {
                        cpu_time = cpuTimeAndTitle[0];
                        window_title = cpuTimeAndTitle[1];
                    }
                    if(cols.Length == 7)
                    {
                        // The title's internal run of spaces is rejoined with a single space.
                        window_title = window_title + " " + cols[6];
                    }

                    // Splits on a space, one or two non-digit characters and a space, which is the
                    // unit between the number and the status. Only an exact two-part result
                    // assigns mem_usage and status.
                    string[] memAndStatus = Regex.Split(cols[3]," [^0-9]{1,2} ");
                    if(memAndStatus.Length == 2)
                    {
                        mem_usage = memAndStatus[0];
                        status = memAndStatus[1];
                    }
                    Match m1 = Regex.Match(cols[3], " [^0-9]{1,2} ");
                    if(m1.Success)
                    {
                        mem_unit = m1.Value.Trim();
                    }
                    // The unit is re-appended to the number, so "5,120" and "K" give "5,120 K";
                    // with no match the result is the number plus a trailing space.
                    mem_usage = mem_usage + " " + mem_unit;

                    tasklist.Rows.Add(image_name, pid, session_name, session, mem_usage, status,
                        user_name, cpu_time, window_title);
                }
                else if (cols.Length == 5)
                {
                    // Five columns means the session number and memory were separated by only one
                    // space and share cols[2]. For example, "1 5,120 K Running" yields session 1,
                    // mem_usage "5,120 K" and status Running, while user name and CPU time shift
                    // down to cols[3] and cols[4].
                    image_name = cols[0];
                    user_name = cols[3];

                    string[] pidAndSessionName = cols[1].Split(new char[] { ' ' }, 2);
                    if(pidAndSessionName.Length == 2)
                    {
                        pid = pidAndSessionName[0];
                        session_name = pidAndSessionName[1];
                    }
                    else if(pidAndSessionName.Length == 1)
                    {
                        pid = cols[1];
                        session_name = " ";
                    }
                    
                    string[] cpuTimeAndTitle = cols[4].Split(new char[] { ' ' }, 2);
                    if(cpuTimeAndTitle.Length == 2)
                    {
                        cpu_time = cpuTimeAndTitle[0];
                        window_title = cpuTimeAndTitle[1];
                    }

                    string[] sessionMemAndStatus = Regex.Split(cols[2],@" [^0-9]{1,2} ");
                    if(sessionMemAndStatus.Length == 2)
                    {
                        string[] sessionAndMem = sessionMemAndStatus[0].Split(new char[] { ' ' }, 2);
                        if (sessionAndMem.Length == 2)
                        {
                            session = sessionAndMem[0];
                            mem_usage = sessionAndMem[1];
                        }
                        status = sessionMemAndStatus[1];
                    }
                    Match m2 = Regex.Match(cols[2], @" [^0-9]{1,2} ");
                    if (m2.Success)
                    {
                        mem_unit = m2.Value.Trim();
                    }
                    mem_usage = mem_usage + " " + mem_unit;

                    tasklist.Rows.Add(image_name, pid, session_name, session, mem_usage, status,
                        user_name, cpu_time, window_title);
                }

                // Lines with any other column count add no row and, with all fields still empty,
                // are traced here. Rows that were added are also traced when any field, including
                // the memory unit, came out empty.
                if (image_name == "" || pid == "" || session_name == "" || session == "" ||
                    mem_usage == "" || status == "" || user_name == "" || cpu_time == "" || window_title == "" || mem_unit == "")
                {
                    Trace.WriteLine("DEBUG: tasklist: unknown row format: " + line);
                }
            }

            return tasklist;
        }
    }
}
