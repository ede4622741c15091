/*
 * Adds a HostsInfo table to the DataSet built by the wrapped result object, with one row per
 * active entry of the Windows hosts file. getResultDataSet first takes the inner DataSet, then
 * reads and parses the file. Any exception from reading or parsing is written to the trace, and
 * the DataSet is returned without the table. getDescription appends its own name to the inner
 * description.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace SysVulnCheck.Decorators
{
    class HostsInfoCollector : ResultObjectDecor
    {
        public HostsInfoCollector(ResultObject resultToBeDecorated) : base(resultToBeDecorated){ }

        public override DataSet getResultDataSet()
        {
            DataSet resultDataSet = base.getResultDataSet();
            Trace.WriteLine("collectingHostsInfo");
            Console.WriteLine("Collecting Hosts info...");
            try
            {
                // Parsing finishes before the table is added, so a failure adds no partial table
                // to the DataSet.
                DataTable hostsTable = parseHosts();
                resultDataSet.Tables.Add(hostsTable);
            }
            catch (Exception e)
            {
                Trace.WriteLine("ERROR: HostsInfoCollector: " + e.GetType().Name + ": " + e.Message + "\r\n" + e.StackTrace);
            }
            return resultDataSet;
        }

        private DataTable parseHosts()
        {
            DataTable table = new DataTable("HostsInfo");
            table.Columns.Add("redirect", typeof(string));
            table.Columns.Add("host", typeof(string));
            table.Columns.Add("comment", typeof(string));

            string[] fields;
            string redirect = string.Empty;
            string host = string.Empty;
            string comment = string.Empty;

            // The Windows folder is found as the parent of the System folder, e.g.
            // C:\Windows\System32 gives C:\Windows\System32\drivers\etc\hosts.
            string[] hostsFile = File.ReadAllLines(Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.System)) + "\\System32\\drivers\\etc\\hosts");


            foreach(string line in hostsFile)
            {
                // Blank lines and lines whose first text is '#' are skipped.
                if (line.Trim() != string.Empty && !line.Trim().StartsWith("#"))
                {
                    // host and comment are reset for each line so no value carries over from an
                    // earlier entry, while redirect is always overwritten from fields[0].
                    host = string.Empty;
                    comment = string.Empty;
                    // Splits on any run of whitespace, so leading, repeated or tab separators leave
                    // no empty redirect or host fields.
                    fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    redirect = fields[0];
                    if (fields.Length > 1) { host = fields[1]; }
                    if (line.Contains("#"))
                    {
                        fields = line.Split(new char[] { '#' }, 2);
                        comment = fields[1];
                    }
                    table.Rows.Add(redirect, host, comment);
                }
            }


            return table;
        }

        public override string getDescription()
        {
            return base.getDescription() + ", HostsInfoCollector";
        }

    }
}
