/*
 * Reads scheduled task entries from the registry task cache under HKLM and appends them as a
 * scheduled_tasks table to the decorated result's DataSet. getSchedTasks walks each task subkey
 * and fills one row per task with its id, path, description and a printable form of the binary
 * Actions value made by removeNonAscii. Any exception while reading aborts the whole table; it is
 * traced, and the DataSet is returned without it.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Text;

using Microsoft.Win32;
using System.DirectoryServices;

namespace SysVulnCheck.Decorators
{
    class SchedTasksCollector : ResultObjectDecor
    {
        public SchedTasksCollector(ResultObject resultToBeDecorated)
              : base(resultToBeDecorated)
        {
        }

        public override DataSet getResultDataSet()
        {
            DataSet dataSet = base.getResultDataSet();
            Trace.WriteLine("collectingScheduledTasks");
            Console.WriteLine("Collecting scheduled tasks info...");

            DataTable schedTasks = null;
            try
            {
                schedTasks = getSchedTasks();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("ERROR: SchedTasksCollector: " + ex.GetType().Name + ": " + ex.Message+ "\r\n" + ex.StackTrace);
            }

            if (schedTasks != null)
            {
                dataSet.Tables.Add(schedTasks);
            }

            return dataSet;
        }

        private DataTable getSchedTasks()
        {
           
            DataTable table = new DataTable("scheduled_tasks");
            table.Columns.Add("id", typeof(string));
            table.Columns.Add("path", typeof(string));
            table.Columns.Add("actions", typeof(string));
            table.Columns.Add("description", typeof(string));

            string Path;
            string Actions;
            string Description;
            string Id;

            // If this key is missing, OpenSubKey returns null and the GetSubKeyNames call throws,
            // which getResultDataSet catches.
            RegistryKey schedTaskRegistryKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Schedule\TaskCache\Tasks");

            foreach (string taskid in schedTaskRegistryKey.GetSubKeyNames())
            {
                // These fields are reset for each task, so a value missing on this task does not
                // carry over from the previous one.
                Path = "";
                Actions = "";
                Description = "";

                // The subkey name itself is stored as the id.
                Id = taskid;

                RegistryKey task = schedTaskRegistryKey.OpenSubKey(taskid);
                if (task.GetValue("Path") != null)
                {
                    Path = task.GetValue("Path").ToString();
                }

                if (task.GetValue("Actions") != null)
                {
                    // The cast throws if Actions is not binary data, which ends the whole
                    // collection rather than just this row.
                    byte[] actionBytes = (byte[])task.GetValue("Actions");
                    // The bytes are decoded as UTF-16, then control and non-ASCII characters
                    // become spaces, and the ends are trimmed.
                    Actions = removeNonAscii(System.Text.Encoding.Unicode.GetString(actionBytes)).Trim();
                }

                if (task.GetValue("Description") != null)
                {
                    Description = task.GetValue("Description").ToString();
                }
                table.Rows.Add(new object[]{
                        Id, Path, Actions, Description });

                task.Close();
            }

            schedTaskRegistryKey.Close();

            return table;
        }

        private string removeNonAscii(string s)
        {
            char[] cleanString = new char[s.Length];
            for (int i = 0; i < s.Length; ++i)
            {
                if(s[i] > 31 && s[i] < 127)
                {
                    cleanString[i] = s[i];
                }
                else
                {
                    cleanString[i] = ' ';
                }
            }
            return new string(cleanString);
        }

    }
}
