/*
 * Scans the TerminalServices RemoteConnectionManager operational log and turns each event with ID
 * 1149 into an EvtLog on the inherited _evtLogs list. Its XML supplies the record ID, then Param3,
 * Param2 and Param1 in that order, and the Computer name, with 0 and two empty strings filling the
 * middle arguments. Errors follow the same pattern as the session-manager reader: a missing log
 * returns early, and anything else stops reading but keeps what was collected.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Xml;

namespace SysVulnCheck
{
    class LogsMSWin2 : EvtLogLstBuilder
    {

        public LogsMSWin2() : base()
        {
            Trace.WriteLine("LogsMSWin2 Object Created");
        }

        override public void buildList()
        {
            EventLogQuery eventsQuery = new EventLogQuery("Microsoft-Windows-TerminalServices-RemoteConnectionManager/Operational", PathType.LogName);
            XmlDocument xml = new XmlDocument();

            try
            {
                EventLogReader queryReader = new EventLogReader(eventsQuery);
                EventRecord eventRec = queryReader.ReadEvent();

                while (eventRec != null)
                {
                    // Event ID 1149 : User authenticated
                    if (eventRec.Id == 1149)
                    {
                        // The single XmlDocument is reloaded for each match; every
                        // GetElementsByTagName(...)[0] needs that element to be present, or the
                        // null result throws and ends the loop through the general catch.
                        xml.LoadXml(eventRec.ToXml());
                        
                        _evtLogs.Add(
                            new EvtLog(
                                eventRec.Id,
                                Int32.Parse(xml.GetElementsByTagName("EventRecordID")[0].InnerXml),
                                xml.GetElementsByTagName("Param3")[0].InnerXml,
                                xml.GetElementsByTagName("Param2")[0].InnerXml,
                                xml.GetElementsByTagName("Param1")[0].InnerXml,
                                0,
                                "",
                                "",
                                xml.GetElementsByTagName("Computer")[0].InnerXml,
                                eventRec.TimeCreated
                        )
                        );
                    }

                    // Every record is read, matching or not, until ReadEvent yields null.
                    eventRec = queryReader.ReadEvent();
                }
            }
            catch (EventLogNotFoundException e)
            {
                Trace.WriteLine("EXCEPTION: LogsMSWin2: " + e.GetType().Name + ": " + e.Message);
                return;
            }
            catch (EventLogException e)
            {
                // The scan halts at the failing record, earlier matches stay in the list, and the
                // closing trace still runs.
                Trace.WriteLine("EXCEPTION: LogsMSWin2: " + e.GetType().Name + ": " + e.Message);
            }
            catch (Exception e)
            {
                Trace.WriteLine("ERROR: LogsMSWin2: " + e.GetType().Name + ": " + e.Message + "\r\n" + e.StackTrace);
            }

            Trace.WriteLine("buildList");
        }
    }
}
