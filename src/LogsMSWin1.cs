using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Xml;

namespace SysVulnCheck
{
    /// <summary>
    /// Collects successful remote-desktop session logons from the local session manager's
    /// operational log.
    /// </summary>
    class LogsMSWin1 : EvtLogLstBuilder
    {

        public LogsMSWin1() : base()
        {
            Trace.WriteLine("LogsMSWin1 Object Created");
        }

        override public void buildList()
        {
            EventLogQuery eventsQuerywin1 = new EventLogQuery("Microsoft-Windows-TerminalServices-LocalSessionManager/Operational", PathType.LogName);
            // LoadXml replaces the previous content, so one document is reused for every record.
            XmlDocument eventWin1 = new XmlDocument();

            try
            {
                EventLogReader queryReaderwin1 = new EventLogReader(eventsQuerywin1);
                EventRecord eventwin1 = queryReaderwin1.ReadEvent();

                // ReadEvent returns null after the last record, which ends the loop.
                while (eventwin1 != null)
                {
                    // Event ID 21 : Session logon succeeded
                    if (eventwin1.Id == 21)
                    {
                        eventWin1.LoadXml(eventwin1.ToXml());

                        string[] domain = eventWin1.GetElementsByTagName("User")[0].InnerXml.Split('\\');
                        
                        _evtLogs.Add(
                        new EvtLog(
                            eventwin1.Id,
                            Int32.Parse(eventWin1.GetElementsByTagName("EventRecordID")[0].InnerXml),
                            eventWin1.GetElementsByTagName("Address")[0].InnerXml,
                            domain[0],
                            domain[1],
                            0,
                            "",
                            "",
                            eventWin1.GetElementsByTagName("Computer")[0].InnerXml,
                            eventwin1.TimeCreated
                            )
                            );
                    }

                    eventwin1 = queryReaderwin1.ReadEvent();
                }
            }
            catch (EventLogNotFoundException e)
            {
                Trace.WriteLine("EXCEPTION: LogsMSWin1: " + e.GetType().Name + ": " + e.Message);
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
