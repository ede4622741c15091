/*
 * Scans the TerminalServices LocalSessionManager operational log from its first record to its last
 * and turns each event with ID 21 into an EvtLog appended to the inherited _evtLogs list. The
 * fields come from the event's XML: the record ID, Address, the User value split into domain and
 * name, and Computer. A missing log ends the method quietly, and any other error stops the scan
 * but keeps the entries already added.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Xml;

namespace SysVulnCheck
{
    class LogsMSWin1 : EvtLogLstBuilder
    {

        public LogsMSWin1() : base()
        {
            Trace.WriteLine("LogsMSWin1 Object Created");
        }

        override public void buildList()
        {
            EventLogQuery eventsQuery = new EventLogQuery("Microsoft-Windows-TerminalServices-LocalSessionManager/Operational", PathType.LogName);
            // One document is reused, and LoadXml replaces its content for every matching record.
            XmlDocument xml = new XmlDocument();

            try
            {
                EventLogReader queryReader = new EventLogReader(eventsQuery);
                EventRecord eventRec = queryReader.ReadEvent();

                while (eventRec != null)
                {
                    // Event ID 21 : Session logon succeeded
                    if (eventRec.Id == 21)
                    {
                        xml.LoadXml(eventRec.ToXml());

                        // "CORP\alice" splits into ["CORP", "alice"]; a value with no backslash
                        // leaves one element, so reading domain_user[1] throws into the general
                        // catch and ends the scan.
                        string[] domain_user = xml.GetElementsByTagName("User")[0].InnerXml.Split('\\');
                        
                        _evtLogs.Add(
                        new EvtLog(
                            eventRec.Id,
                            Int32.Parse(xml.GetElementsByTagName("EventRecordID")[0].InnerXml),
                            xml.GetElementsByTagName("Address")[0].InnerXml,
                            domain_user[0],
                            domain_user[1],
                            0,
                            "",
                            "",
                            xml.GetElementsByTagName("Computer")[0].InnerXml,
                            eventRec.TimeCreated
                            )
                            );
                    }

                    // ReadEvent returns null after the last record, which ends the loop.
                    eventRec = queryReader.ReadEvent();
                }
            }
            catch (EventLogNotFoundException e)
            {
                Trace.WriteLine("EXCEPTION: LogsMSWin1: " + e.GetType().Name + ": " + e.Message);
                // Returning here skips the closing "buildList" trace, which the other two catches
                // still reach.
                return;
            }
            catch (EventLogException e)
            {
                Trace.WriteLine("EXCEPTION: LogsMSWin1: " + e.GetType().Name + ": " + e.Message);
            }
            catch (Exception e)
            {
                Trace.WriteLine("ERROR: LogsMSWin1: " + e.GetType().Name + ": " + e.Message + "\r\n" + e.StackTrace);
            }

            Trace.WriteLine("buildList");
        }
    }
}
