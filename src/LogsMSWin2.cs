using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Xml;

namespace SysVulnCheck
{
    /// <summary>
    /// Collects remote-desktop authentications from the remote connection manager's operational
    /// log.
    /// </summary>
    class LogsMSWin2 : EvtLogLstBuilder
    {

        public LogsMSWin2() : base()
        {
            Trace.WriteLine("LogsMSWin2 Object Created");
        }

        override public void buildList()
        {
            EventLogQuery eventsQuerywin2 = new EventLogQuery("Microsoft-Windows-TerminalServices-RemoteConnectionManager/Operational", PathType.LogName);
            // LoadXml replaces the previous content, so one document is reused for every record.
            XmlDocument eventWin2 = new XmlDocument();

            try
            {
                EventLogReader queryReaderwin2 = new EventLogReader(eventsQuerywin2);
                EventRecord eventwin2 = queryReaderwin2.ReadEvent();

                // ReadEvent returns null after the last record, which ends the loop.
                while (eventwin2 != null)
                {
                    // Event ID 1149 : User authenticated
                    if (eventwin2.Id == 1149)
                    {
                        eventWin2.LoadXml(eventwin2.ToXml());
                        
                        // Param3, Param2 and Param1 go into the same argument positions that
                        // LogsMSWin1 fills with address, domain and user.
                        _evtLogs.Add(
                            new EvtLog(
                                eventwin2.Id,
                                Int32.Parse(eventWin2.GetElementsByTagName("EventRecordID")[0].InnerXml),
                                eventWin2.GetElementsByTagName("Param3")[0].InnerXml,
                                eventWin2.GetElementsByTagName("Param2")[0].InnerXml,
                                eventWin2.GetElementsByTagName("Param1")[0].InnerXml,
                                0,
                                "",
                                "",
                                eventWin2.GetElementsByTagName("Computer")[0].InnerXml,
                                eventwin2.TimeCreated
                        )
                        );
                    }

                    eventwin2 = queryReaderwin2.ReadEvent();
                }
            }
            catch (EventLogNotFoundException e)
            {
                Trace.WriteLine("EXCEPTION: LogsMSWin2: " + e.GetType().Name + ": " + e.Message);
                return;
            }
            catch (EventLogException e)
            {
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
