/*
 * Scans the whole Security event log and keeps only id 1102 records. Each one becomes an EvtLog
 * holding the literal "Security", the SubjectUserName and SubjectDomainName text, and the creation
 * time.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Xml;

namespace SysVulnCheck.EvtLogBuilders
{
    class Logs1102Builder : EvtLogLstBuilder
    {
        public Logs1102Builder()
        {
            Trace.WriteLine("Logs1102Builder Object Created");
        }
        public override void buildList()
        {
            EventLogQuery eventsQuery = new EventLogQuery("Security", PathType.LogName);
                                                            
            XmlDocument xml = new XmlDocument();

            try
            {
                EventLogReader logReader = new EventLogReader(eventsQuery);

                // The query selects the whole log, so the id filter is applied here record by
                // record, and XML is only built for records that match.
                for (EventRecord eventdetail = logReader.ReadEvent(); eventdetail != null; eventdetail = logReader.ReadEvent())
                {
                    if (eventdetail.Id == 1102)
                    {
                        xml.LoadXml(eventdetail.ToXml());
                        // If either Subject element is absent, the indexer yields null and
                        // InnerXml throws. The general catch then ends the scan, and earlier
                        // entries are kept.
                        _evtLogs.Add(new EvtLog(eventdetail.Id, int.Parse(xml.GetElementsByTagName("EventRecordID")[0].InnerXml),
                            "Security", xml.GetElementsByTagName("SubjectUserName")[0].InnerXml, xml.GetElementsByTagName("SubjectDomainName")[0].InnerXml,
                            null, null, eventdetail.TimeCreated));
                    }
                }
            }
            catch (EventLogNotFoundException e)
            {
                Trace.WriteLine("EXCEPTION: Logs1102Builder: " + e.GetType().Name + ": " + e.Message);
                // Returning here skips the closing trace, while the other two catches fall through
                // to it.
                return;
            }
            catch (EventLogException e)
            {
                Trace.WriteLine("EXCEPTION: Logs1102Builder: " + e.GetType().Name + ": " + e.Message);
            }
            catch (Exception e)
            {
                Trace.WriteLine("ERROR: Logs1102Builder: " + e.GetType().Name + ": " + e.Message + "\r\n" + e.StackTrace);
            }
            Trace.WriteLine("buildList");
        }
    }
}
