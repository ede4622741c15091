/*
 * Reads the local Windows Security event log from start to end. Each logon (4624), failed logon
 * (4625), logoff (4634) and user-initiated logoff (4647) event becomes an EvtLog appended to the
 * inherited _evtLogs. Every record is converted to XML, and its Data elements are matched by Name
 * attribute to pick out the IP, user, domain, logon type, logon process, workstation and process
 * name. Events whose target domain is NT AUTHORITY are skipped. _evtLogs must already exist, which
 * LogRetriever.constructLogList ensures by calling createNewEvtLogLst first.
 */
using System;
using System.Diagnostics.Eventing.Reader;
using System.Xml;
using System.Diagnostics;

namespace SysVulnCheck
{
    class Logs462xBuilder : EvtLogLstBuilder
    {

        // Constructor
        public Logs462xBuilder()
        {
            Trace.WriteLine("Logs462xBuilder Object Created");
        }

        public override void buildList()
        {
            // One XmlDocument is reused; LoadXml replaces its content for each record.
            XmlDocument xml_evntlog = new XmlDocument();
            EvtLog tempEvtLog;
            EventLogQuery sec_query = new EventLogQuery("Security", PathType.LogName);

            try
            {
                EventLogReader secEvtLogReader = new EventLogReader(sec_query);

                for (EventRecord r = secEvtLogReader.ReadEvent(); r != null; r = secEvtLogReader.ReadEvent())
                {
                    if (r.Id == 4624 || r.Id == 4625 || r.Id == 4647 || r.Id == 4634)
                    {
                        // Fields missing from a record stay empty strings.
                        string evt_log_src_ip = "";
                        string evt_log_user = "";
                        string evt_log_domain = "";
                        // Defaults to 0 so that a record without a LogonType element still parses;
                        // a value that fails to parse leaves logon_type at -1.
                        string evt_log_logon_type = "0";
                        string evt_log_logon_process_name = "";
                        string evt_log_wst_name = "";
                        string evt_log_proc_name = "";

                        xml_evntlog.LoadXml(r.ToXml());

                        foreach (XmlNode variable in xml_evntlog.GetElementsByTagName("Data"))
                        {
                            if (variable.Attributes["Name"].Value == "IpAddress")
                            {
                                evt_log_src_ip = variable.InnerXml;
                            }
                            if (variable.Attributes["Name"].Value == "TargetUserName")
                            {
                                evt_log_user = variable.InnerXml;
                            }
                            if (variable.Attributes["Name"].Value == "TargetDomainName")
                            {
                                evt_log_domain = variable.InnerXml;
                            }
                            if (variable.Attributes["Name"].Value == "LogonType")
                            {
                                evt_log_logon_type = variable.InnerXml;
                            }
                            if (variable.Attributes["Name"].Value == "LogonProcessName")
                            {
                                evt_log_logon_process_name = variable.InnerXml;
                            }
                            if (variable.Attributes["Name"].Value == "WorkstationName")
                            {
                                evt_log_wst_name = variable.InnerXml;
                            }
                            if (variable.Attributes["Name"].Value == "ProcessName")
                            {
                                evt_log_proc_name = variable.InnerXml;
                            }
                        }

                        if (domainNameOK(evt_log_domain))
                        {
                            int logon_type = -1;
                            int evt_r_id = -1;

                            try
                            {
                                logon_type = Int32.Parse(evt_log_logon_type);
                            }
                            catch (Exception e)
                            {
                                Trace.WriteLine("ERROR: Logs462xBuilder: Int32.Parse: " + evt_log_logon_type + ": " + e.GetType().Name + ": " + e.Message);
                            }

                            try
                            {
                                // GetElementsByTagName searches the whole record, so this finds
                                // EventRecordID in the System section; a parse failure leaves -1.
                                evt_r_id = Int32.Parse(xml_evntlog.GetElementsByTagName("EventRecordID")[0].InnerXml);
                            }
                            catch (Exception e)
                            {
                                Trace.WriteLine("ERROR: Logs462xBuilder: Int32.Parse: " + xml_evntlog.GetElementsByTagName("EventRecordID")[0].InnerXml + ": " + e.GetType().Name + ": " + e.Message);
                            }

                            // r.TimeCreated is passed on as given and may be null.
                            tempEvtLog = new EvtLog(r.Id, evt_r_id, evt_log_src_ip, evt_log_domain, evt_log_user, logon_type, evt_log_logon_process_name, evt_log_proc_name, evt_log_wst_name, r.TimeCreated);
                            _evtLogs.Add(tempEvtLog);
                        }
                    }
                }
            }
            catch (EventLogNotFoundException e)
            {
                // A missing log ends the read with only a trace. This catch must stay above the
                // EventLogException one because that type is its base.
                Trace.WriteLine("EXCEPTION: Logs462xBuilder: " + e.GetType().Name + ": " + e.Message);
                return;
            }
            catch (EventLogException e)
            {
                // Here and below, an error stops the loop, but events already added stay in
                // _evtLogs.
                Trace.WriteLine("EXCEPTION: Logs462xBuilder: " + e.GetType().Name + ": " + e.Message);
            }
            catch (Exception e)
            {
                Trace.WriteLine("ERROR: Logs462xBuilder: " + e.GetType().Name + ": " + e.Message + "\r\n" + e.StackTrace);
            }
            Trace.WriteLine("buildList");
        }

        /// <summary>
        /// Rejects only the exact, case-sensitive domain string NT AUTHORITY.
        /// </summary>
        private bool domainNameOK(string domainName)
        {
            if (domainName == "NT AUTHORITY")
            {
                return false;
            }

            return true;
        }
    }
}
