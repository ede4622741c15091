using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace FenroDor.Tests
{
    /// <summary>
    /// A copy of the stand-in Windows (stubs/windows and stubs/registry) in a temporary folder, with
    /// the data a test puts there, and a run of the program on it through stubs/run.sh.
    /// </summary>
    sealed class StandIn : IDisposable
    {
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));

        public readonly string Root = Path.Combine(Path.GetTempPath(), "standin_" + Guid.NewGuid().ToString("N"));
        public string Windir { get { return Path.Combine(Root, "windows"); } }
        public string Registry { get { return Path.Combine(Root, "registry"); } }
        public string OutDir { get { return Path.Combine(Root, "out"); } }
        public readonly Dictionary<string, string> Env = new Dictionary<string, string>();

        public StandIn()
        {
            Copy(Path.Combine(Stubs, "windows"), Windir);
            Copy(Path.Combine(Stubs, "registry"), Registry);
            Directory.CreateDirectory(OutDir);
            Env["WINDIR"] = Windir;
            Env["MONO_REGISTRY_PATH"] = Registry;
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(to + dir.Substring(from.Length));
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                File.Copy(file, to + file.Substring(from.Length));
        }

        /// <summary>Saves what a System32 tool prints for these arguments, with CRLF line ends.</summary>
        public void SaveOutput(string tool, string arguments, params string[] lines)
        {
            string dir = Path.Combine(Windir, "System32", "saved", tool);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, Guid.NewGuid().ToString("N") + ".txt"), arguments + "\n" + string.Join("\r\n", lines) + "\r\n");
        }

        /// <summary>Writes a log's events as wevtutil exports them.</summary>
        public void WriteLog(string channel, params string[] events)
        {
            string dir = Path.Combine(Windir, "System32", "winevt", "Logs");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, channel.Replace("/", "%4") + ".xml"), string.Join("\r\n", events));
        }

        public static string Event(int id, int record, DateTime utc, string provider, string body)
        {
            return "<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><System><Provider Name='" + provider + "'/>"
                + "<EventID>" + id + "</EventID><Version>0</Version><Level>0</Level>"
                + "<TimeCreated SystemTime='" + utc.ToString("yyyy-MM-ddTHH:mm:ss.fffffff") + "00Z'/>"
                + "<EventRecordID>" + record + "</EventRecordID><Channel>X</Channel><Computer>WS1.corp.example</Computer>"
                + "<Security UserID='S-1-5-18'/></System>" + body + "</Event>";
        }

        /// <summary>EventData with named Data elements, given as name, value, name, value...</summary>
        public static string Named(params string[] pairs)
        {
            StringBuilder body = new StringBuilder("<EventData>");
            for (int i = 0; i < pairs.Length; i += 2)
                body.Append("<Data Name='" + pairs[i] + "'>" + pairs[i + 1] + "</Data>");
            return body.Append("</EventData>").ToString();
        }

        /// <summary>EventData with Data elements that have no name.</summary>
        public static string Unnamed(params string[] values)
        {
            return "<EventData>" + string.Concat(values.Select(v => "<Data>" + v + "</Data>")) + "</EventData>";
        }

        /// <summary>
        /// Writes an HKEY_LOCAL_MACHINE key's values.xml as Mono's file registry keeps it; values
        /// are given as name, value, name, value... (a string or a byte[]; "" is the default value).
        /// Mono opens a key through its lower-case folder, so a key that the code opens is given in
        /// lower case. Returns the values.xml path.
        /// </summary>
        public string SetValues(string key, params object[] pairs)
        {
            string dir = Path.Combine(Registry, "LocalMachine", key.Replace('\\', '/'));
            Directory.CreateDirectory(dir);
            StringBuilder xml = new StringBuilder("<values>\n");
            for (int i = 0; i < pairs.Length; i += 2)
            {
                byte[] bytes = pairs[i + 1] as byte[];
                xml.Append("<value name=\"" + pairs[i] + "\"\ntype=\"" + (bytes != null ? "bytearray" : "string") + "\">"
                    + (bytes != null ? Convert.ToBase64String(bytes) : System.Security.SecurityElement.Escape((string)pairs[i + 1])) + "</value>\n");
            }
            File.WriteAllText(Path.Combine(dir, "values.xml"), xml.Append("</values>\n").ToString());
            return Path.Combine(dir, "values.xml");
        }

        /// <summary>Runs the program with /noupdate and /outdir; returns its exit code.</summary>
        public int Run(out string output, params string[] args)
        {
            return ProgramRun.Run(out output, Env, Root, new[] { "/noupdate", "/outdir:" + OutDir }.Concat(args).ToArray());
        }

        public string Zip
        {
            get { return Directory.GetFiles(OutDir, "*.zip").Single(); }
        }

        public List<string> ZipEntries()
        {
            using (ZipArchive zip = ZipFile.OpenRead(Zip))
                return zip.Entries.Select(e => e.FullName).ToList();
        }

        public DataSet Tables()
        {
            DataSet tables = new DataSet();
            using (ZipArchive zip = ZipFile.OpenRead(Zip))
            using (Stream xml = zip.GetEntry("tables.xml").Open())
                tables.ReadXml(xml);
            return tables;
        }

        /// <summary>Runs the program and returns the tables it wrote.</summary>
        public DataSet RunTables(params string[] args)
        {
            string output;
            Run(out output, args);
            return Tables();
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
