/*
 * Reads every record of the Windows PowerShell event log in order and turns each one whose id is
 * not 600 or 403 into an EvtLog entry, which is appended to the inherited _evtLogs list. Each
 * record is rendered to XML and loaded into one reused XmlDocument. Host details are then pulled
 * out of a Data element's text with regular expressions. Id 800 uses the second Data element and
 * also extracts ScriptName and CommandLine. Every other id uses the third Data element and stores
 * the first two Data elements' raw text instead.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Text.RegularExpressions;
using System.Xml;

namespace SysVulnCheck.EvtLogBuilders
{
    class LogPowerShell : EvtLogLstBuilder
    {
        public LogPowerShell()
        {
            Trace.WriteLine("LogPowerShell Object Created");
        }
        public override void buildList()
        {
            EventLogQuery eventsQuery = new EventLogQuery("Windows PowerShell", PathType.LogName);
            // One document serves every record, and each LoadXml replaces the previous record's
            // content, so nothing carries over between iterations.
            XmlDocument xml = new XmlDocument();

            try
            {
                EventLogReader logReader = new EventLogReader(eventsQuery);
                // ReadEvent returns null once the log is exhausted, which ends the loop. An
                // exception anywhere inside aborts the whole scan rather than skipping one record,
                // and entries already added stay in the list.
                for (EventRecord eventdetail = logReader.ReadEvent(); eventdetail != null; eventdetail = logReader.ReadEvent())
                {
                    //Starting - 600, Stopping - 403
                    if (eventdetail.Id == 600 || eventdetail.Id == 403)
                        continue;

                    xml.LoadXml(eventdetail.ToXml());

                    // Each pattern takes the text after "Key=" up to the CR LF that ends that
                    // line. For example, a line "HostName=ConsoleHost\r\n" yields "ConsoleHost".
                    // With no such line the match fails and the value is an empty string.
                    if (eventdetail.Id == 800)
                    {
                        //Starting a command 800
                        string HostName = Regex.Match(xml.GetElementsByTagName("Data")[1].InnerXml, "(?<=HostName\\=).*(?=\\r\\n)").Groups[0].Value;
                        string HostApplication = Regex.Match(xml.GetElementsByTagName("Data")[1].InnerXml, "(?<=HostApplication\\=).*(?=\\r\\n)").Groups[0].Value;
                        string HostID = Regex.Match(xml.GetElementsByTagName("Data")[1].InnerXml, "(?<=HostId\\=).*(?=\\r\\n)").Groups[0].Value;
                        string RunspaceId = Regex.Match(xml.GetElementsByTagName("Data")[1].InnerXml, "(?<=RunspaceId\\=).*(?=\\r\\n)").Groups[0].Value;
                        string scriptName = Regex.Match(xml.GetElementsByTagName("Data")[1].InnerXml, "(?<=ScriptName\\=).*(?=\\r\\n)").Groups[0].Value;
                        string commandLine = Regex.Match(xml.GetElementsByTagName("Data")[1].InnerXml, "(?<=CommandLine\\=).*(?=\\r\\n)").Groups[0].Value;
                        // EventRecordID is read with int.Parse, so a missing element or
                        // non-numeric text throws and lands in the general catch below.
                        _evtLogs.Add(new EvtLog(eventdetail.Id, int.Parse(xml.GetElementsByTagName("EventRecordID")[0].InnerXml),
                            scriptName, commandLine, HostName, HostApplication, HostID, RunspaceId, eventdetail.TimeCreated));
                    }
                    else
                    {
                        //Executing a command 400
                        string HostName = Regex.Match(xml.GetElementsByTagName("Data")[2].InnerXml, "(?<=HostName\\=).*(?=\\r\\n)").Groups[0].Value;
                        string HostApplication = Regex.Match(xml.GetElementsByTagName("Data")[2].InnerXml, "(?<=HostApplication\\=).*(?=\\r\\n)").Groups[0].Value;
                        string HostID = Regex.Match(xml.GetElementsByTagName("Data")[2].InnerXml, "(?<=HostId\\=).*(?=\\r\\n)").Groups[0].Value;
                        string RunspaceId = Regex.Match(xml.GetElementsByTagName("Data")[2].InnerXml, "(?<=RunspaceId\\=).*(?=\\r\\n)").Groups[0].Value;
                        _evtLogs.Add(new EvtLog(eventdetail.Id, int.Parse(xml.GetElementsByTagName("EventRecordID")[0].InnerXml), 
                            xml.GetElementsByTagName("Data")[0].InnerXml, xml.GetElementsByTagName("Data")[1].InnerXml, HostName, HostApplication, HostID, RunspaceId, eventdetail.TimeCreated));
                    }

                }
            }
            catch (EventLogNotFoundException e)
            {
                // The not-found catch has to come before the EventLogException catch because it
                // derives from it. Returning here skips the closing trace.
                Trace.WriteLine("EXCEPTION: LogsApplBuilder: " + e.GetType().Name + ": " + e.Message);
                return;
            }
            catch (EventLogException e)
            {
                Trace.WriteLine("EXCEPTION: LogsApplBuilder: " + e.GetType().Name + ": " + e.Message);
            }
            catch (Exception e)
            {
                Trace.WriteLine("ERROR: LogsApplBuilder: " + e.GetType().Name + ": " + e.Message + "\r\n" + e.StackTrace);
            }
            Trace.WriteLine("buildList");
        }
    }
}
