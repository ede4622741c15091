/*
 * Decorates a ResultObject: after the wrapped object builds its DataSet, it runs the system
 * netstat.exe and adds the parsed connections as a "Netstat" table. runNetstat captures the tool's
 * text. parseNetstat walks that text line by line, building each record from a protocol line plus
 * any name lines that follow it, and splitIpPort separates addresses from ports. If parsing
 * throws, the DataSet is returned without the table, and getDescription appends ", Netstat" to the
 * wrapped description.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Security.Principal;

namespace SysVulnCheck
{
    class Netstat : ResultObjectDecor
    {
        public Netstat(ResultObject resultToBeDecorated) : base(resultToBeDecorated)
        {

        }

        public override DataSet getResultDataSet()
        {
            // The wrapped object's tables come first, so this decorator only adds to the set it
            // receives.
            DataSet ds = base.getResultDataSet();

            Trace.WriteLine("Netstat");
            Console.WriteLine("Running Netstat...");

            string netstat = runNetstat();

            DataTable netstatDataTable = null;

            try
            {
                netstatDataTable = parseNetstat(netstat);
            }
            catch (Exception e)
            {
                Trace.WriteLine("ERROR: Netstat: " + e.GetType().Name + ": " + e.Message + "\r\n" + e.StackTrace);
            }

            if (netstatDataTable != null)
            {
                ds.Tables.Add(netstatDataTable);
            }

            return ds;
        }

        string runNetstat()
        {
            Process p = new Process();
            ProcessStartInfo psi = new ProcessStartInfo();

            // -o adds a PID column, and -b makes netstat print the owning process names on
            // separate lines after each connection, which parseNetstat collects.
            psi.Arguments = "-n -b -a -o";
            psi.FileName = Environment.GetEnvironmentVariable("windir") + "\\System32\\netstat.exe";
            psi.UseShellExecute = false;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;

            p.StartInfo = psi;
            p.Start();

            StreamReader output = p.StandardOutput;
            StreamReader error = p.StandardError;

            // Standard output is read to the end before WaitForExit, and standard error is read
            // only when the exit code is nonzero.
            string result = output.ReadToEnd();
            p.WaitForExit();

            if (p.ExitCode != 0)
            {
                string errorText = error.ReadToEnd();
                Trace.WriteLine("ERROR: netstat: " + errorText + result);
                // On failure the error text is returned in place of the listing and still goes to
                // parseNetstat, which builds a table from whatever record lines it finds there.
                return errorText;
            }

            return result;
        }

        DataTable parseNetstat(string output)
        {
            DataTable netstatDataTable = new DataTable("Netstat");
            netstatDataTable.Columns.Add("protocol", typeof(string));
            netstatDataTable.Columns.Add("local_ip", typeof(string));
            netstatDataTable.Columns.Add("local_port", typeof(string));
            netstatDataTable.Columns.Add("remote_ip", typeof(string));
            netstatDataTable.Columns.Add("remote_port", typeof(string));
            netstatDataTable.Columns.Add("state", typeof(string));
            netstatDataTable.Columns.Add("process_name", typeof(string));
            netstatDataTable.Columns.Add("pid", typeof(string));

            string[] lines = Regex.Split(output, "\r\n");
            string localIp = "";
            string remoteIp = "";
            string localPort = "";
            string remotePort = "";
            string protocol = "";
            string status = "";
            string process = "";
            string pid = "";
            bool recordIsReady = false;

            foreach (string line in lines)
            {
                string[] elements = Regex.Split(line, "\\s+");

                // detecting line that begins a record
                if (elements.Length >= 4 && (elements[1].Equals("UDP") || elements[1].Equals("TCP")))
                {
                    // if we're between records, we need to store the last one first
                    if (recordIsReady)
                    {
                        netstatDataTable.Rows.Add(new object[] { protocol, localIp, localPort, remoteIp, remotePort, status, process, pid });

                        localIp = "";
                        remoteIp = "";
                        localPort = "";
                        remotePort = "";
                        protocol = "";
                        status = "";
                        process = "";
                        pid = "";
                        recordIsReady = false;
                    }

                    protocol = elements[1];
                    string[] ipPortPair = splitIpPort(elements[2]);
                    localIp = ipPortPair[0];
                    localPort = ipPortPair[1];
                    ipPortPair = splitIpPort(elements[3]);
                    remoteIp = ipPortPair[0];
                    remotePort = ipPortPair[1];

                    if (elements.Length > 4 && protocol == "TCP")
                    {
                        status = elements[4];
                    }

                    process = "";

                    // The pattern is unanchored, so any element containing a digit passes.
                    if (elements.Length > 4 && Regex.IsMatch(elements[4], "[0-9]+") && protocol == "UDP")
                    {
                        pid = elements[4];
                    }

                    // pid is always empty here for TCP lines, so this fills it; for UDP it applies
                    // only when elements[4] had no digit.
                    if (elements.Length > 5 && pid == "")
                    {
                        pid = elements[5];
                    }

                    recordIsReady = true;
                }
                else
                {
                    // A follow-up line needs at least two whitespace-separated pieces, which any
                    // indented line has. It is ignored before the first record or when it contains
                    // "Can not". Lines "  RpcSs" then " [svchost.exe]" join into "RpcSs
                    // [svchost.exe]".
                    if (elements.Length > 1 & recordIsReady && !line.Contains("Can not"))
                    {
                        // appending a process name multi-word string
                        if (process == "")
                        {
                            process = line.Trim();
                        }
                        else
                        {
                            process += " " + line.Trim();
                        }
                    }
                }
            }

            // we've run out of lines, so we definitely need to store the last captured record
            if (recordIsReady)
            {
                // The last record has no following protocol line to flush it, so it is stored
                // here.
                netstatDataTable.Rows.Add(new object[] { protocol, localIp, localPort, remoteIp, remotePort, status, process, pid });
                localIp = "";
                remoteIp = "";
                localPort = "";
                remotePort = "";
                protocol = "";
                status = "";
                process = "";
                pid = "";
                recordIsReady = false;
            }

            return netstatDataTable;

        }

        string[] splitIpPort(string ip_port)
        {
            // Only the final colon separates the port, so IPv6 forms keep their inner colons:
            // "[::]:135" yields ip "[::]" and port "135", and "*:*" yields "*" and "*".
            string[] result = Regex.Split(ip_port, ":");

            string port = "";

            if (result.Length > 1)
            {
                port = result[result.Length - 1];
            }

            string ip = "";

            // This drops the port plus one character for the colon. An empty input makes the
            // length negative, Substring throws, and getResultDataSet's catch discards the whole
            // table.
            ip = ip_port.Substring(0, ip_port.Length - (port.Length + 1));

            return new string[] { ip, port };
        }

        public override string getDescription()
        {
            return base.getDescription() + ", Netstat";
        }
    }
}
