/*
 * Scans the Application event log for ids 1034 or 1035 from the MsiInstaller provider, and for ids
 * 257 or 258 from one named provider. Each match becomes an EvtLog with its record number, Data
 * text and creation time. Records with other ids or providers are skipped without parsing any XML.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Xml;

namespace SysVulnCheck.EvtLogBuilders
{
    class LogsApplBuilder : EvtLogLstBuilder
    {
        public LogsApplBuilder()
        {
            Trace.WriteLine("LogsApplBuilder Object Created");
        }
        public override void buildList()
        {
            EventLogQuery eventsQuery = new EventLogQuery("Application", PathType.LogName);

            // Reused across records, with each LoadXml replacing the previous content.
            XmlDocument xml = new XmlDocument();

            try
            {
                EventLogReader logReader = new EventLogReader(eventsQuery);

                for (EventRecord eventdetail = logReader.ReadEvent(); eventdetail != null; eventdetail = logReader.ReadEvent())
                {
                    if (eventdetail.Id == 1034 || eventdetail.Id == 1035)
                    {
                        // The provider name must match exactly, because string == is ordinal and
                        // case-sensitive.
                        if (eventdetail.ProviderName == "MsiInstaller")
                        {
                            xml.LoadXml(eventdetail.ToXml());
                            // The first and fifth Data elements are stored; an event with fewer
                            // than five stores "" for the fifth.
                            _evtLogs.Add(new EvtLog(eventdetail.Id, int.Parse(xml.GetElementsByTagName("EventRecordID")[0].InnerXml),
                                xml.GetElementsByTagName("Data")[0].InnerXml, xml.GetElementsByTagName("Data")[4]?.InnerXml ?? "", eventdetail.TimeCreated));
                        }
                    } else if (eventdetail.Id == 257 || eventdetail.Id == 258)
                    {
                        //tvnserver, NOT tvnviewer
                        if(eventdetail.ProviderName == "tvnserver")
                        {
                            xml.LoadXml(eventdetail.ToXml());
                            // These records carry only the first Data element's text, and their
                            // second text slot is an empty string.
                            _evtLogs.Add(new EvtLog(eventdetail.Id, int.Parse(xml.GetElementsByTagName("EventRecordID")[0].InnerXml),
                                xml.GetElementsByTagName("Data")[0].InnerXml, "", eventdetail.TimeCreated));
                        }
                    }
                    
                }
            }
            catch (EventLogNotFoundException e)
            {
                Trace.WriteLine("EXCEPTION: LogsApplBuilder: " + e.GetType().Name + ": " + e.Message);
                // A missing Application log ends the method here without the closing trace. Other
                // failures stop reading but keep the entries gathered so far.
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
