/*
 * Scans the System event log and records service-related and log-cleared events as EvtLog entries,
 * choosing which Data elements to keep by event id. For ids 7023, 7024, 7034, 7031, 7032, 7043 and
 * 104, a record with too few elements is still added with only its id, record number and time. For
 * 7040 and 7045, such records are dropped. A 7040 record is kept only when its fourth Data element
 * equals "EventLog", and its user SID is turned into an account name where possible.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Xml;
using System.Security.Principal;

namespace SysVulnCheck.EvtLogBuilders
{
    class LogsSysBuilder : EvtLogLstBuilder
    {
        public LogsSysBuilder()
        {
            Trace.WriteLine("LogsSysBuilder Object Created");
        }
        public override void buildList()
        {
            EventLogQuery eventsQuery = new EventLogQuery("System", PathType.LogName);

            // One document is reused, with LoadXml replacing it per record, and it is only loaded
            // for the ids handled below.
            XmlDocument xml = new XmlDocument();

            try
            {
                EventLogReader logReader = new EventLogReader(eventsQuery);

                for (EventRecord eventdetail = logReader.ReadEvent(); eventdetail != null; eventdetail = logReader.ReadEvent())
                {
                    // These three ids need two Data elements. For example, with exactly two,
                    // Data[0] and Data[1] fill the first two text slots and the remaining three
                    // slots are null.
                    if(eventdetail.Id == 7023 || eventdetail.Id == 7024 || eventdetail.Id == 7034)
                    {
                        xml.LoadXml(eventdetail.ToXml());

                        if (xml.GetElementsByTagName("Data") != null && xml.GetElementsByTagName("Data").Count >= 2)
                            _evtLogs.Add(new EvtLog(eventdetail.Id, int.Parse(xml.GetElementsByTagName("EventRecordID")[0].InnerXml),
                                xml.GetElementsByTagName("Data")[0].InnerXml, xml.GetElementsByTagName("Data")[1].InnerXml, null, null, null, eventdetail.TimeCreated));
                        else
                            _evtLogs.Add(new EvtLog(eventdetail.Id, int.Parse(xml.GetElementsByTagName("EventRecordID")[0].InnerXml),
                                null, null, null, null, null, eventdetail.TimeCreated));
                    } else if (eventdetail.Id == 7031)
                    {
                        xml.LoadXml(eventdetail.ToXml());

                        // Five Data elements are required, but only the first, second, third and
                        // fifth are stored, and the fourth text slot stays null.
                        if (xml.GetElementsByTagName("Data") != null && xml.GetElementsByTagName("Data").Count >= 5)
                            _evtLogs.Add(new EvtLog(eventdetail.Id, int.Parse(xml.GetElementsByTagName("EventRecordID")[0].InnerXml),
                                xml.GetElementsByTagName("Data")[0].InnerXml, xml.GetElementsByTagName("Data")[1].InnerXml,
                                xml.GetElementsByTagName("Data")[2].InnerXml, null, xml.GetElementsByTagName("Data")[4].InnerXml, eventdetail.TimeCreated));
                        else
                            _evtLogs.Add(new EvtLog(eventdetail.Id, int.Parse(xml.GetElementsByTagName("EventRecordID")[0].InnerXml),
                                null, null, null, null, null, eventdetail.TimeCreated));
                    } else if (eventdetail.Id == 7032)
                    {
                        xml.LoadXml(eventdetail.ToXml());

                        // Four Data elements are required. The second to fourth go into slots two
                        // to four, and the first and last slots are left null.
                        if (xml.GetElementsByTagName("Data") != null && xml.GetElementsByTagName("Data").Count >= 4)
                            _evtLogs.Add(new EvtLog(eventdetail.Id, int.Parse(xml.GetElementsByTagName("EventRecordID")[0].InnerXml),
                                null, xml.GetElementsByTagName("Data")[1].InnerXml, xml.GetElementsByTagName("Data")[2].InnerXml, 
                                xml.GetElementsByTagName("Data")[3].InnerXml, null, eventdetail.TimeCreated));
                        else
                            _evtLogs.Add(new EvtLog(eventdetail.Id, int.Parse(xml.GetElementsByTagName("EventRecordID")[0].InnerXml),
                                null, null, null, null, null, eventdetail.TimeCreated));
                    } else if (eventdetail.Id == 7043)
                    {
                        xml.LoadXml(eventdetail.ToXml());

                        // A single Data element is enough, and only its text is kept.
                        if (xml.GetElementsByTagName("Data") != null && xml.GetElementsByTagName("Data").Count >= 1)
                            _evtLogs.Add(new EvtLog(eventdetail.Id, int.Parse(xml.GetElementsByTagName("EventRecordID")[0].InnerXml),
                                xml.GetElementsByTagName("Data")[0].InnerXml, null, null, null, null, eventdetail.TimeCreated));
                        else
                            _evtLogs.Add(new EvtLog(eventdetail.Id, int.Parse(xml.GetElementsByTagName("EventRecordID")[0].InnerXml),
                                null, null, null, null, null, eventdetail.TimeCreated));
                    } else if (eventdetail.Id == 104)
                    {
                        //Log cleared evt log

                        xml.LoadXml(eventdetail.ToXml());

                        // The second Channel element in document order is taken, so at least two
                        // are required. The Subject elements are read without a count check, so
                        // their absence throws into the outer catch and ends the scan.
                        if (xml.GetElementsByTagName("Channel") != null && xml.GetElementsByTagName("Channel").Count >= 2)
                            _evtLogs.Add(new EvtLog(eventdetail.Id, int.Parse(xml.GetElementsByTagName("EventRecordID")[0].InnerXml),
                                xml.GetElementsByTagName("Channel")[1].InnerXml, xml.GetElementsByTagName("SubjectUserName")[0].InnerXml,
                                xml.GetElementsByTagName("SubjectDomainName")[0].InnerXml, null, null, eventdetail.TimeCreated));
                        else
                            _evtLogs.Add(new EvtLog(eventdetail.Id, int.Parse(xml.GetElementsByTagName("EventRecordID")[0].InnerXml),
                                null, null, null, null, null, eventdetail.TimeCreated));

                    } else if (eventdetail.Id == 7040)
                    {
                        xml.LoadXml(eventdetail.ToXml());

                        if (xml.GetElementsByTagName("Data") != null && xml.GetElementsByTagName("Data").Count >= 4)
                        {
                            // Only changes whose fourth Data element is exactly "EventLog" are
                            // kept. Any other 7040 record, or one with fewer than four Data
                            // elements, adds nothing.
                            if (xml.GetElementsByTagName("Data")[3].InnerXml == "EventLog")
                            {
                                //change to username
                                string sid = xml.GetElementsByTagName("Security")[0].Attributes["UserID"].Value;
                                string userName;
                                // The SID comes from the UserID attribute of the first Security
                                // element. If Translate fails for any reason, for example an
                                // unmapped SID, the raw SID string is stored instead. A missing
                                // attribute throws before this try and ends the whole scan.
                                try
                                {
                                    userName = (new SecurityIdentifier(sid)).Translate(typeof(NTAccount)).Value;
                                }
                                catch (Exception)
                                {
                                    userName = sid;
                                }

                                // The resolved name, or the SID, goes in the fourth text slot
                                // after the first three Data elements.
                                _evtLogs.Add(new EvtLog(eventdetail.Id, int.Parse(xml.GetElementsByTagName("EventRecordID")[0].InnerXml),
                                   xml.GetElementsByTagName("Data")[0].InnerXml, xml.GetElementsByTagName("Data")[1].InnerXml,
                                   xml.GetElementsByTagName("Data")[2].InnerXml, userName, null, eventdetail.TimeCreated));
                            }
                        }
                    } else if (eventdetail.Id == 7045)
                    {
                        xml.LoadXml(eventdetail.ToXml());
                        // All five Data elements are stored in order. A 7045 record with fewer is
                        // skipped rather than added with nulls.
                        if (xml.GetElementsByTagName("Data") != null && xml.GetElementsByTagName("Data").Count >= 5)
                            _evtLogs.Add(new EvtLog(eventdetail.Id, int.Parse(xml.GetElementsByTagName("EventRecordID")[0].InnerXml),
                                xml.GetElementsByTagName("Data")[0].InnerXml, xml.GetElementsByTagName("Data")[1].InnerXml,
                                xml.GetElementsByTagName("Data")[2].InnerXml, xml.GetElementsByTagName("Data")[3].InnerXml, 
                                xml.GetElementsByTagName("Data")[4].InnerXml, eventdetail.TimeCreated));
                    }

                    
                }
            }
            catch (EventLogNotFoundException e)
            {
                Trace.WriteLine("EXCEPTION: LogsSysBuilder: " + e.GetType().Name + ": " + e.Message);
                // EventLogNotFoundException derives from EventLogException, so it has to be caught
                // first. Returning skips the final trace.
                return;
            }
            catch (EventLogException e)
            {
                Trace.WriteLine("EXCEPTION: LogsSysBuilder: " + e.GetType().Name + ": " + e.Message);
            }
            catch (Exception e)
            {
                Trace.WriteLine("ERROR: LogsSysBuilder: " + e.GetType().Name + ": " + e.Message + "\r\n" + e.StackTrace);
            }
            Trace.WriteLine("buildList");
        }
    }
}
