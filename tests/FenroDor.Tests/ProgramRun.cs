using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// Tests that start the program share its fixed work and log folders, so no two run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenroDor.Tests
{
    /// <summary>
    /// Starts the built program as the README's start command does (stubs/run.sh), with standard
    /// input closed so that "Press any key" returns at once.
    /// </summary>
    static class ProgramRun
    {
        public static int Run(out string output, IDictionary<string, string> env, string work_dir, params string[] args)
        {
            // Mono splits the arguments as a POSIX shell does, so each is single-quoted.
            ProcessStartInfo start = new ProcessStartInfo("sh", string.Join(" ", new[] { Path.Combine(StandIn.Stubs, "run.sh") }.Concat(args).Select(arg => "'" + arg + "'")));
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.WorkingDirectory = work_dir ?? Path.GetTempPath();
            if (env != null)
                foreach (KeyValuePair<string, string> pair in env)
                    start.EnvironmentVariables[pair.Key] = pair.Value;

            using (Process proc = Process.Start(start))
            {
                proc.StandardInput.Close();
                output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                return proc.ExitCode;
            }
        }
    }
}
