using System;
using System.Data;
using System.Diagnostics;
using System.IO;

namespace SysVulnCheck.Decorators
{
    /// <summary>
    /// Decorator that runs every *.vbs in the "scripts" folder beside the program with cscript and
    /// saves each one's output as "script name".txt in the Logs folder, which Program moves into the
    /// ZIP. It adds no table.
    /// </summary>
    class VBSrunner : ResultObjectDecor
    {
        public VBSrunner(ResultObject resultToBeDecorated)
              : base(resultToBeDecorated)
        {
        }

        public override DataSet getResultDataSet()
        {
            DataSet dataSet = base.getResultDataSet();
            Trace.WriteLine("VBSrunner");
            Console.WriteLine("Running VBS scripts...");

            string scripts_dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scripts");
            // No scripts folder means nothing to run.
            if (!Directory.Exists(scripts_dir))
            {
                return dataSet;
            }

            string logs_dir = Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine) + @"\Logs";
            Directory.CreateDirectory(logs_dir);

            foreach (string script in Directory.GetFiles(scripts_dir, "*.vbs"))
            {
                // A script that fails to start is traced, and the others still run.
                try
                {
                    File.WriteAllText(logs_dir + @"\" + Path.GetFileNameWithoutExtension(script) + ".txt", runScript(script));
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("ERROR: VBSrunner: " + ex.GetType().Name + ": " + ex.Message);
                }
            }

            return dataSet;
        }

        /// <summary>
        /// Starts the System32 cscript by full path and returns the script's standard output.
        /// </summary>
        private string runScript(string script)
        {
            Process proc = new Process();
            ProcessStartInfo startin = new ProcessStartInfo();
            startin.Arguments = "//NoLogo \"" + script + "\"";
            startin.FileName = Environment.GetEnvironmentVariable("windir") + @"\System32\cscript.exe";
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
            return base.getDescription() + ", VBSrunner";
        }
    }
}
