/*
 * Checks that .vbs files in the scripts folder beside the built program are run and that their
 * output is saved into the zip. Also checks that /sqlinst sends the SQL queries to the named
 * instance. Entry reads one zip entry as text.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace FenroDor.Tests
{
    /// <summary>
    /// VBSrunner and SqlPersistChecker, through the cscript and sqlcmd stand-ins.
    /// </summary>
    public class ScriptsAndSqlTests
    {
        private static string Entry(string zip, string name)
        {
            // GetEntry returns null for a missing name, so a wrong entry name fails this test with
            // an exception rather than with an assertion.
            using (ZipArchive archive = ZipFile.OpenRead(zip))
            using (StreamReader reader = new StreamReader(archive.GetEntry(name).Open()))
                return reader.ReadToEnd();
        }

        [Fact]
        public void VBSrunner_SavesEachScriptsOutput()
        {
            // The folder is resolved from StandIn.Stubs and removed in finally. This keeps other
            // runs free of a scripts folder, which the full-run test relies on when it expects no
            // .txt entries.
            string scripts = Path.Combine(StandIn.Stubs, "../src/bin/Debug/net48/scripts");
            Directory.CreateDirectory(scripts);
            try
            {
                File.WriteAllText(Path.Combine(scripts, "first.vbs"), "WScript.Echo \"one\"\r\nWScript.Echo \"two\"\r\n");
                File.WriteAllText(Path.Combine(scripts, "second.vbs"), "Dim x\r\nWScript.Echo \"three\"\r\n");
                using (StandIn standIn = new StandIn())
                {
                    string output;
                    standIn.Run(out output);

                    // Each script's output is saved under the script's name with .txt. Every
                    // echoed line ends in CRLF, and lines that echo nothing add nothing.
                    Assert.Equal("one\r\ntwo\r\n", Entry(standIn.Zip, "first.txt"));
                    Assert.Equal("three\r\n", Entry(standIn.Zip, "second.txt"));
                }
            }
            finally
            {
                Directory.Delete(scripts, true);
            }
        }

        [Fact]
        public void SqlPersistChecker_QueriesTheGivenInstance()
        {
            using (StandIn standIn = new StandIn())
            {
                string output;
                standIn.Run(out output, @"/sqlinst:HOST\INST");

                string[] files = standIn.ZipEntries().Where(name => name.StartsWith("sql_")).ToArray();
                // Five sql_ files are written, and each file's header names the instance given on
                // the command line.
                Assert.Equal(5, files.Length);
                foreach (string file in files)
                    Assert.StartsWith("Server: HOST\\INST\r\nQuery: SELECT ", Entry(standIn.Zip, file));
            }
        }
    }
}
