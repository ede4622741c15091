/*
 * Console entry point. It validates the switches and requires administrator rights unless /noadmin
 * is given. It may also check for a newer version before collecting anything. It reads three
 * event-log lists by swapping the builder on one LogRetriever, runs the login-audit director over
 * a chain of wrappers built around one result object, and adds the raw event tables to that
 * result's DataSet. All output goes into a temporary folder, which is zipped, optionally uploaded
 * over FTP, and deleted along with the log folders. The trace file lives inside that folder, so it
 * is closed before zipping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Data;
using SysVulnCheck.Decorators;
using System.Net;

namespace SysVulnCheck
{
    class Program
    {
        /// <summary>
        /// Order matters here. All argument checks and the admin test run before the file system is
        /// touched. The output folder is emptied before the trace file is created inside it.
        /// Everything is written before the ZIP is built.
        /// </summary>
        static void Main(string[] args)
        {
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string APP_INFO = "SOLVEREN System Vulnerability Checker v" + version + " Copyright (c) SOLVEREN, spol. s.r.o. 2017-2023";
            string DEFAULT_FTPURL = "ftp://ftp.vendor.example/samples/logs/";
            // print_help reads index 0 of this array as the default upload URL.
            string[] arg_defaults = { DEFAULT_FTPURL };

            Console.WriteLine(APP_INFO + "\n");

            // check_args ends the process on any unrecognised argument, so help appears only when
            // every argument is valid.
            check_args(args);

            if (hasArg("/h", args) || hasArg("/help", args) || hasArg("/?", args))
            {
                print_help(arg_defaults);
                return;
            }

            var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            // Without /noadmin, a non-admin run stops here. With it, the run continues after the
            // warning below, possibly with incomplete data.
            if (!principal.IsInRole(WindowsBuiltInRole.Administrator) && !hasArg("/noadmin", args))
            {
                Console.WriteLine("Please run the program as Administrator.");
                Console.WriteLine("Press any key to quit...");
                Console.ReadKey();
                return;
            }

            if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                Console.WriteLine("!!! TO COLLECT ALL NECESSARY INFORMATION, THE PROGRAM NEEDS TO BE RUN AS ADMINISTRATOR !!!\n");
            }

            //
            //SET OUTPUT ZIP FILE
            //
            //0. default out_dir param is value of "%TEMP%\ESETSysVulnCheck_out"
            string out_dir = Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine) + @"\ESETSysVulnCheck_out";
            //1. then out_zip_file is computed as 
            //        "ESVC_" + Environment.MachineName + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".zip";
            //2. then the out_zip_file is modified if out_dir is specified using cmd switch "/outdir"
            string out_zip_file = "ESVC_" + Environment.MachineName + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".zip";


            //
            //PREPARE WINDOWS LOG FILE FROM WHICH THE INFO IS COLLECTED
            //
            string[] log_dirs_to_clear = { Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine) + @"\Logs", Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine) + @"\SQL_logs" };
            //vars for possible error messages
            string outdir_error_exit = "The specified output directory does not exist.";
            string outdir_error_specify = "Output directory not specified!";
            string ftpurl_error_specify = "FTP URL not specified!";
            string ftpcreds_error_specify = "Full credentials not specified!";
            string sqlinst_error_values = "SQL instance not specified!";
            // Holds the text after "/outdir:". It is empty when the switch is absent, bare, or has
            // nothing after the colon.
            string out_dir_s1 = getArgParam(args, "/outdir");
            // 0 means no outdir was given, so out_zip_file stays a bare name resolved against the
            // working directory. 1 is an existing folder, 2 a missing folder, and 3 the switch
            // with no value.
            int validate_param_res = validate_outdir(out_dir_s1, args);

            switch (validate_param_res)
            {
                case 1:
                    //if specified outdir is an existing directory
                    string uri_output = new Uri(Path.GetFullPath(out_dir_s1)).LocalPath;
                    Console.WriteLine("Specified output directory: " + uri_output);

                    // Example: "C:\out" becomes "C:\out\ESVC_<machine>_<timestamp>.zip". A drive
                    // root such as "C:\" already ends in a separator, so no second one is added.
                    if (uri_output.EndsWith(@"\"))
                    {
                        out_zip_file = uri_output + out_zip_file;
                    }
                    else
                    {
                        out_zip_file = uri_output + @"\" + out_zip_file;
                    }
                    break;
                // perform_exit1 terminates the process, so the break after each call is never
                // reached.
                case 2:
                    //if outdir switch is specified and is a non-existing directory
                    perform_exit1(outdir_error_exit);
                    break;
                case 3:
                    //if outdir switch is specified and special character is there and nothing else
                    perform_exit1(outdir_error_specify);
                    break;
            }


            //
            //PARSE PARAMETRS FOR URL AND CREDENTIALS FOR FTP UPLOAD
            //

            //all vars related to FTP params are in s1-s3
            string ftp_url_s1 = getArgParam(args, "/upload");
            string ftp_username_s2 = getArgParam(args, "/username");
            string ftp_password_s3 = getArgParam(args, "/password");
            //validate all combinations of input parameters for FTP URL, username, and password using this function
            validate_param_res = validate_ftpurl_creds(ftp_url_s1, ftp_username_s2, ftp_password_s3, args);
            switch (validate_param_res) {
                case 1:
                    //if /upload param is specified and no URL is in it
                    perform_exit1(ftpurl_error_specify);
                    break;
                case 2:
                    //if /username or /password switch is specified without value
                    perform_exit1(ftpcreds_error_specify);
                    break;
                case 3:
                    //if only /password param is specified
                    perform_exit1(ftpcreds_error_specify);
                    break;
                case 4:
                    //if only /username param is specified and not /password param as expected
                    perform_exit1(ftpcreds_error_specify);
                    break;
                case 5:
                    //if credentials are specified without an FTP URL
                    perform_exit1(ftpurl_error_specify);
                    break;                    
            }
            
            //PARSE PARAMETRS FOR SQL INSTANCE
            string sql_instance = getArgParam(args, "/sqlinst");
            // Both the bare switch and "/sqlinst:" with nothing after the colon leave sql_instance
            // empty, and either one ends the run.
            if (hasArg("/sqlinst", args) || hasArg("/sqlinst:", args) )
            {
                if (sql_instance.Length == 0)
                {
                    //if giver empty SQL instance
                    perform_exit1(sqlinst_error_values);
                }
            }



            // The folder is emptied first so the ZIP holds only this run's files. clearFolder
            // leaves behind entries it cannot delete, and CreateDirectory does nothing when the
            // folder still exists.
            if (Directory.Exists(out_dir))
            {
                clearFolder(out_dir);
                Directory.CreateDirectory(out_dir);
            }
            else
            {
                Directory.CreateDirectory(out_dir);
            }


            // Removed beforehand because ZipFile.CreateFromDirectory throws IOException when the
            // destination file already exists.
            if (File.Exists(out_zip_file))
            {
                File.Delete(out_zip_file);
            }

            // These folders are emptied but not removed, so that only files created after this
            // point are moved into out_dir further down.
            foreach (string dir in log_dirs_to_clear)
            {
                if (Directory.Exists(dir))
                {
                    clearFolder(dir);
                }
            }

            // The trace file is created inside out_dir, so it is zipped with the results.
            // AutoFlush writes each line immediately.
            String traceFile = out_dir + @"\log_" + DateTime.Now.ToString("yyyy_MM_dd_HH-mm-ss") + ".ii";
            Trace.Listeners.Add(new TextWriterTraceListener(traceFile));
            Trace.AutoFlush = true;
            Trace.WriteLine(APP_INFO);
            // without_password drops every "/password:..." argument, so the password text never
            // reaches the trace file.
            Trace.WriteLine("arguments: " + string.Join(", ", without_password(args)));

            //check for updates
            VersionChecker checker = new VersionChecker(version);
            // A network or other failure here is only traced, and collection continues. A
            // confirmed old version stops the run before any data is gathered.
            if (!hasArg("/noupdate", args))
            {
                try
                {
                    Console.WriteLine("Checking for new version...");
                    if (checker.thisIsOldVersion())
                    {
                        Console.WriteLine("You are using an old version of this application. Please download and run the newest version:\n\n" + checker.downloadLnk + "\n");
                        Trace.WriteLine("You are using an old version of this application. Please download and run the newest version: " + checker.downloadLnk);
                        Console.WriteLine("Press any key to quit...");
                        Console.ReadKey();
                        return;
                    }
                }
                catch (WebException e)
                {
                    Trace.WriteLine("EXCEPTION: Program->VersionChecker: " + e.GetType().Name + ": " + e.Message);
                }
                catch (Exception e)
                {
                    Trace.WriteLine("ERROR: Program->VersionChecker: " + e.GetType().Name + ": " + e.Message);
                }
            }

            LogRetriever evtLogRetr;
            evtLogRetr = new LogRetriever();

            var resObj = new ConcreteResultObject();
            resObj.cmdArgs = args;
            LoginAuditLogsDirector lalDir;
            // Each wrapper receives the next one in its constructor, with resObj innermost.
            // WinUpdatesSearcher, for example, first takes the inner DataSet and then appends its
            // own tables to it.
            lalDir = new LoginAuditLogsDirector(new SqlPersistChecker(new VBSrunner(new PendingUSearcher(new Smb1Check(new SchedTasksCollector(new NetAccounts(new NetshAdvf(new AppsInfoCollector(new HostsInfoCollector(new WinUpdatesSearcher(new Netstat(new Tasklist(new SharesCollector(new UsersDataCollector(new SystemInfoCollector(resObj))))))))))))))));


            // The same retriever is reused for all three lists. Each assignment of a builder must
            // be followed by constructLogList before getEvtLogLst, or the previous builder's
            // result would be read.
            evtLogRetr.evtLogBuilder = new Logs462xBuilder();
            evtLogRetr.constructLogList();
            List<EvtLog> securityLogs = evtLogRetr.getEvtLogLst();

            evtLogRetr.evtLogBuilder = new LogsMSWin1();
            evtLogRetr.constructLogList();
            List<EvtLog> localSessionLogs = evtLogRetr.getEvtLogLst();

            evtLogRetr.evtLogBuilder = new LogsMSWin2();
            evtLogRetr.constructLogList();
            List<EvtLog> remoteConnectionLogs = evtLogRetr.getEvtLogLst();


            // Besides being analysed here by the login-audit builder, the security list is also
            // written out below as a raw table.
            lalDir.loginAuditBuilder = new ComplexLoginAuditBuilder(securityLogs, 5, 300);
            lalDir.constructLoginAudit();
            ResultObject lalResults = lalDir.getLoginAudit();

            DataTable securityTable = new DataTable("security_logs");
            DataTable localSessionTable = new DataTable("terminalservices_localsessionmanager");
            DataTable remoteConnectionTable = new DataTable("terminalservices_remoteconnectionmanager");

            // DataTable.Rows.Add maps values by position, so this column order and these types
            // must match the argument order in EvtLog.addRowSecur.
            securityTable.Columns.Add("event_id", typeof(int));
            securityTable.Columns.Add("event_record_id", typeof(int));
            securityTable.Columns.Add("source_ip", typeof(string));
            securityTable.Columns.Add("domain", typeof(string));
            securityTable.Columns.Add("user", typeof(string));
            securityTable.Columns.Add("logon_type", typeof(int));
            securityTable.Columns.Add("logon_process_name", typeof(string));
            securityTable.Columns.Add("workstation_name", typeof(string));
            securityTable.Columns.Add("log_time", typeof(DateTime));

            // Both terminal-services tables use the seven-column layout that EvtLog.addRowMSWin
            // fills.
            localSessionTable.Columns.Add("event_id", typeof(int));
            localSessionTable.Columns.Add("event_record_id", typeof(int));
            localSessionTable.Columns.Add("source_ip", typeof(string));
            localSessionTable.Columns.Add("domain", typeof(string));
            localSessionTable.Columns.Add("user", typeof(string));
            localSessionTable.Columns.Add("workstation_name", typeof(string));
            localSessionTable.Columns.Add("log_time", typeof(DateTime));

            remoteConnectionTable.Columns.Add("event_id", typeof(int));
            remoteConnectionTable.Columns.Add("event_record_id", typeof(int));
            remoteConnectionTable.Columns.Add("source_ip", typeof(string));
            remoteConnectionTable.Columns.Add("domain", typeof(string));
            remoteConnectionTable.Columns.Add("user", typeof(string));
            remoteConnectionTable.Columns.Add("workstation_name", typeof(string));
            remoteConnectionTable.Columns.Add("log_time", typeof(DateTime));

            foreach (EvtLog evtLogLine in securityLogs)
            {
                evtLogLine.addRowSecur(securityTable);
            }

            foreach (EvtLog evtLogLine in localSessionLogs)
            {
                evtLogLine.addRowMSWin(localSessionTable);
            }

            foreach (EvtLog evtLogLine in remoteConnectionLogs)
            {
                evtLogLine.addRowMSWin(remoteConnectionTable);
            }

            // The three event tables are appended to the DataSet produced by the result chain, so
            // tables.xml contains all of them together.
            var dataSet = lalResults.getResultDataSet();
            dataSet.Tables.Add(securityTable);
            dataSet.Tables.Add(localSessionTable);
            dataSet.Tables.Add(remoteConnectionTable);

            lalResults.dumpFiles(out_dir);

            Console.WriteLine("Dumping data to XML...");
            dataSet.WriteXml(out_dir + @"\tables.xml");

            //move log folders to the "out_zip" folder
            foreach (string dir in log_dirs_to_clear)
            {
                if (Directory.Exists(dir))
                {
                    // Files are moved flat into out_dir and subfolders are skipped. If a file of
                    // the same name already exists in out_dir, File.Move throws.
                    foreach (string f in Directory.GetFiles(dir))
                    {
                        File.Move(f, out_dir + @"\" + Path.GetFileName(f));
                    }
                }
            }

            //copy 3rd party logs
            copy_other_logs(out_dir);


            // Closing the listener releases the trace file so it can be read into the archive.
            // Trace output written after this point does not reach that file.
            Trace.Flush();
            Trace.Close();
            Console.WriteLine("Creating ZIP file...");
            // includeBaseDirectory is false, so entries sit at the root of the ZIP. MyEncoder is
            // passed as the encoding for entry names.
            ZipFile.CreateFromDirectory(out_dir, out_zip_file, CompressionLevel.Optimal, false, new MyEncoder());

            //upload logs to FTP
            if (ftp_url_s1.Length > 0 || hasArg("/upload", args))
            {
                if (ftp_url_s1.Length == 0)
                {
                    //if the FTP upload parameter is specified, but without the actual URL, use the default value
                    ftp_url_s1 = DEFAULT_FTPURL;
                    Console.WriteLine("Uploading " + out_zip_file + " to default FTP repository.");
                }
                else
                {
                    Console.WriteLine("Uploading " + out_zip_file + " to specified FTP repository.");
                }

                FTPuploader uploader;
                // With no username, the one-argument constructor is used for an anonymous upload.
                // Otherwise the credentials are passed, and the last argument is true for the
                // first attempt.
                if (ftp_username_s2.Length == 0)
                {
                    uploader = new FTPuploader(ftp_url_s1);
                }
                else
                {
                    uploader = new FTPuploader(ftp_url_s1, ftp_username_s2, ftp_password_s3, true);
                }

                //try upload
                string upload_log = ftp_upload(uploader, out_zip_file);

                // FTP reply 226 reports a completed transfer. Only then is the local ZIP deleted,
                // so a failed upload leaves the file on disk.
                if (upload_log.StartsWith("226 "))
                {
                    Console.WriteLine("Upload successful.");

                    Console.WriteLine("Deleting " + out_zip_file);
                    File.Delete(out_zip_file);
                }
                else if (upload_log.Contains("AuthenticationException") || upload_log.Contains("534"))
                {
                    //if no logon validation is needed, try again with another class instance
                    uploader = new FTPuploader(ftp_url_s1, ftp_username_s2, ftp_password_s3, false);
                    // This second attempt happens when the first response mentions
                    // AuthenticationException or 534. It uses the same URL and credentials but
                    // passes false as the last constructor argument. If it also fails, its
                    // response is only printed.
                    string upload_log2 = ftp_upload(uploader, out_zip_file);

                    if (upload_log2.StartsWith("226 "))
                    {
                        Console.WriteLine("Upload successful.");

                        Console.WriteLine("Deleting " + out_zip_file);
                        File.Delete(out_zip_file);
                    }
                    else
                    {
                        Console.WriteLine(upload_log2);
                    }
                }
                else
                {
                    Console.WriteLine(upload_log);
                }
            }

            Console.WriteLine("Done.");

            // The ZIP is written either under /outdir or in the working directory, never inside
            // out_dir. It therefore survives this recursive delete unless an upload already
            // removed it.
            Directory.Delete(out_dir, true);
            foreach (string dir in log_dirs_to_clear)
            {
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, true);
                }
            }
        }

        /// <summary>
        /// Returns the uploader's response text. If upload throws, it returns "TypeName: message"
        /// instead, so Main can branch on the text alone.
        /// </summary>
        private static string ftp_upload(FTPuploader ftpUploader, String file_to_upload)
        {
            string upload_log = string.Empty;
            try
            {
                upload_log = ftpUploader.upload(file_to_upload);
            }
            catch (Exception e)
            {
                upload_log = e.GetType().Name + ": " + e.Message;
            }

            return upload_log;
        }

        /// <summary>
        /// Empties a folder recursively, clearing each subfolder before deleting it. A file or
        /// folder that raises IOException, such as one in use, is left in place and the walk
        /// continues. Other exceptions, such as UnauthorizedAccessException, propagate to the
        /// caller.
        /// </summary>
        private static void clearFolder(string folderName)
        {
            DirectoryInfo dir = new DirectoryInfo(folderName);

            foreach (FileInfo fi in dir.GetFiles())
            {
                try
                {
                    fi.Delete();
                }
                catch (IOException)
                {
                }
            }

            foreach (DirectoryInfo di in dir.GetDirectories())
            {
                clearFolder(di.FullName);
                try
                {
                    di.Delete();
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Compares whole arguments exactly and case-sensitively. "/outdir:C:\x" does not match
        /// "/outdir", and "/OUTDIR" does not match either.
        /// </summary>
        private static bool hasArg(string sw, string[] all_args)
        {
            if(all_args.Length == 0)
            {
                return false;
            }

            if (all_args.Contains(sw))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Uses the first argument that starts with p plus ":" and splits it at its first colon
        /// only. Example: "/outdir:C:\out" gives "C:\out", keeping the drive colon. The result is
        /// empty when no such argument exists or nothing follows the colon.
        /// </summary>
        private static string getArgParam(string[] all_args, string p)
        {
            string param_val = string.Empty;

            if (all_args.Length == 0)
            {
                return string.Empty;
            }

            foreach (string arg in all_args)
            {
                if (arg.StartsWith(p + ":"))
                {
                    param_val = arg.Split(new char[] { ':' }, 2)[1];
                    break;
                }
            }

            return param_val;
        }

        /// <summary>
        /// vars[0] is printed as the default upload URL.
        /// </summary>
        private static void print_help(string[] vars)
        {
            Console.WriteLine("FenroDor [/outdir:output_directory] [/upload[:ftp_url]] [/username:ftp_username] [/password:ftp_password]");
            Console.WriteLine("\n /outdir:output_dir\t\tSpecifies the path where the output ZIP file should be written.");
            Console.WriteLine("\n /sqlinst:sql_instance\t\tSpecifies the SQL instance necessary to check malware persistence on SQL server.");
            Console.WriteLine("\n /upload[:ftp://url]\t\tSpecifies the FTP URL where the output ZIP file should be uploaded,\n\t\t\t\tusing anonymous logon by default. The URL should end with an existing\n\t\t\t\tserver directory name. Default FTP URL is " + vars[0] + "\n\t\t\t\tA successfully uploaded output ZIP file will be deleted from disk.\n\t\t\t\tThe credentials can be specified through the /username and /password switches.");
        }

        /// <summary>
        /// Waits for a key so the message stays visible in a console window, then exits with code
        /// 1. Statements after a call to this method never run.
        /// </summary>
        private static void perform_exit1(string msg)
        {
            Console.WriteLine(msg);
            Console.WriteLine("Press any key to quit...");
            Console.ReadKey();
            Environment.Exit(1);
        }

        /// <summary>
        /// Example: "/outdir:C:\out" returns 1 when that folder exists and 2 when it does not. A
        /// bare "/outdir" or "/outdir:" returns 3. No outdir switch returns 0.
        /// </summary>
        private static int validate_outdir(string outdir, string[] all_args)
        {
            if (outdir.Length > 0 && Directory.Exists(outdir))
            {
                //case 1: /outdir string has added value and direcory exists
                return 1;
            }
            else if (outdir.Length > 0)
            {
                //case 2: /outdir string has added value and direcory doesnt exist
                return 2;
            }
            else if (hasArg("/outdir", all_args) || hasArg("/outdir:", all_args) )
            {
                //case 3: /outdir string has no value but /outdir:... is specified along with other switches
                return 3;
            }

            return 0;
        }

        /// <summary>
        /// The checks run in order and the first match wins. Example: "/upload:" alone returns 1.
        /// "/username:bob" without any password switch returns 4. "/username:bob /password:x"
        /// without /upload returns 5. A URL with "/username:bob /password:" returns 0, because the
        /// bare "/password:" switch counts as a given password.
        /// </summary>
        private static int validate_ftpurl_creds(string ftp_url, string username, string password, string[] all_args)
        {
            if (ftp_url.Length == 0 && hasArg("/upload:", all_args))
            {
                //if the /upload: switch is specified without the actual URL
                return 1;
            }
            else if (hasArg("/username", all_args) || hasArg("/username:", all_args) || hasArg("/password", all_args))
            {
                //if only /username switch is specified without value or the /password switch is specified without value, or both
                return 2;
            }
            else if (username.Length == 0 && (password.Length > 0 || hasArg("/password:", all_args)))
            {
                //if no username given, but password switch given
                return 3;
            }
            else if (username.Length > 0 && (password.Length == 0 && !hasArg("/password:", all_args)))
            {
                //if only username is specified without password switch
                return 4;
            }
            else if (ftp_url.Length == 0 && username.Length > 0)
            {
                //if credentials are specified but no URL is given
                return 5;
            }

            return 0;
        }

        private static void check_args(string[] all_args)
        {
            // Bare switches must match exactly. Value switches need only the prefix, so any text
            // after "/outdir:" passes here and is validated later.
            string[] allowed_args1 = { "/noupdate", "/noadmin", "/outdir", "/upload", "/username", "/password", "/h", "/help", "/?", "/sqlinst"};
            string[] allowed_args2 = { "/outdir:", "/upload:", "/username:", "/password:", "/sqlinst:" };

            foreach (string arg in all_args)
            {
                if (!allowed_args1.Contains(arg) && !allowed_args2.Any(arg.StartsWith))
                {
                    perform_exit1("Unknown argument: " + arg + "\nUse /h for help.");
                }
            }
        }

        private static string[] without_password(string[] all_args)
        {
            // Used only to build the trace line. The args array itself is left unchanged.
            List<string> list = new List<string>();

            foreach (string arg in all_args)
            {
                if (!arg.StartsWith("/password:"))
                {
                    list.Add(arg);
                }
            }

            return list.ToArray();
        }

        private static void copy_other_logs(string target_dir)
        {
            // ApplicationData resolves for the account running the program, while
            // CommonApplicationData is machine-wide. Each file is copied only if it exists.
            // File.Copy without overwrite throws if target_dir already holds a file of the same
            // name.
            string ad_svc_trace_log = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\AnyDesk\ad_svc.trace";
            string ad_trace_log = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\AnyDesk\ad.trace";
            string ad_connection_log = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\AnyDesk\connection_trace.txt";
            string TeamViewer_connection_log = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\TeamViewer\Connections_incoming.txt";

            if (File.Exists(ad_svc_trace_log))
            {
                File.Copy(ad_svc_trace_log, Path.Combine(target_dir, "ad_svc.trace"));
            }
            if (File.Exists(ad_trace_log))
            {
                File.Copy(ad_trace_log, Path.Combine(target_dir, "ad.trace"));
            }
            if (File.Exists(ad_connection_log))
            {
                File.Copy(ad_connection_log, Path.Combine(target_dir, "connection_trace.txt"));
            }
            if (File.Exists(TeamViewer_connection_log))
            {
                File.Copy(TeamViewer_connection_log, Path.Combine(target_dir, "Connections_incoming.txt"));
            }
        }
    }
}
