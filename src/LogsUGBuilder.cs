/*
 * Reads the whole Security event log and records account and group changes as EvtLog entries on
 * the inherited _evtLogs list. Events 4720 and 4731 yield an entry carrying the target domain and
 * name. Events 4728, 4732 and 4756 yield one carrying a member name and a group name, built
 * through an eight-argument EvtLog overload. Values are picked out of the event XML's Data
 * elements by their Name attribute. A missing Security log ends the method early, and other
 * failures stop the scan but keep the entries gathered so far.
 */
using System.Diagnostics.Eventing.Reader;
using System.Xml;
using System;
using System.Diagnostics;
using System.Security.Principal;

namespace SysVulnCheck
{
    class LogsUGBuilder : EvtLogLstBuilder
    {
        public LogsUGBuilder()
            : base()
        {
            Trace.WriteLine("LogsUGBuilder Object Created");
        }

        public override void buildList()
        {
            EventLogQuery eventsQuery = new EventLogQuery("Security", PathType.LogName);
            XmlDocument docEvent = new XmlDocument();

            try
            {
                EventLogReader queryReader = new EventLogReader(eventsQuery);
                EventRecord eventRec = queryReader.ReadEvent();
                EvtLog eventLog;
                while (eventRec != null)
                {
                    //handle event record if Event ID is 4720 - user create, 4731 - group create
                    if (eventRec.Id == 4720 || eventRec.Id == 4731)
                    {
                        docEvent.LoadXml(eventRec.ToXml());
                        string targetUserName = "";
                        string targetDomainName = "";
                        XmlNodeList evtNodes = docEvent.GetElementsByTagName("Data");
                        //iterate across XmlNodes and retrieve important UserData
                        foreach (XmlNode ur in evtNodes)
                        {
                            // The two tests are separate rather than else-if, so if a Name
                            // repeats, the last Data element with it wins. Every Data element must
                            // carry a Name attribute, or the null dereference ends the scan
                            // through the general catch.
                            if (ur.Attributes["Name"].Value == "TargetUserName")
                            {
                                targetUserName = ur.InnerXml;
                            }
                            if (ur.Attributes["Name"].Value == "TargetDomainName")
                            {
                                targetDomainName = ur.InnerXml;
                            }
                        }

                        //create user log and add it to list
                        eventLog = new EvtLog(eventRec.Id,
                            Int32.Parse(docEvent.GetElementsByTagName("EventRecordID")[0].InnerXml), "", targetDomainName,
                            targetUserName, 0, "", "", "", eventRec.TimeCreated);
                        this._evtLogs.Add(eventLog);

                    }

                    //handle event record if Event ID is 4728|4732|4756
                    if (eventRec.Id == 4728 ||
                        eventRec.Id == 4732 ||
                        eventRec.Id == 4756)
                    {
                        docEvent.LoadXml(eventRec.ToXml());
                        string memberName = String.Empty;
                        string memberSid = String.Empty;
                        string groupName = String.Empty;

                        XmlNodeList evtNodes = docEvent.GetElementsByTagName("Data");
                        //iterate across XmlNodes and retrieve important UserData
                        foreach (XmlNode ur in evtNodes)
                        {
                            // In this block TargetUserName is stored as groupName instead of as a
                            // user name.
                            if (ur.Attributes["Name"].Value == "MemberName")
                                memberName = ur.InnerXml;
                            else if (ur.Attributes["Name"].Value == "MemberSid")
                                memberSid = ur.InnerXml;
                            else if (ur.Attributes["Name"].Value == "TargetUserName")
                                groupName = ur.InnerXml;
                        }

                        // A MemberName of "-" is replaced by the account name that MemberSid
                        // translates to. If parsing or translating the SID throws, the raw SID
                        // text is used instead, so an empty MemberSid leaves an empty member name.
                        if (memberName == "-")
                            try
                            {
                                memberName = new SecurityIdentifier(memberSid).Translate(typeof(NTAccount)).Value;
                            }
                            catch (Exception) //unable to identify Sid
                            {
                                memberName = memberSid;
                            }

                        // This overload takes eight arguments, with null in the three places
                        // before the creation time, unlike the ten-argument form used for 4720 and
                        // 4731.
                        this._evtLogs.Add(new EvtLog(eventRec.Id,
                            Int32.Parse(docEvent.GetElementsByTagName("EventRecordID")[0].InnerXml), memberName, groupName,
                            null, null, null, eventRec.TimeCreated));
                    }

                    // Both ID blocks fall through to here, so every record is read whether it
                    // matched or not.
                    eventRec = queryReader.ReadEvent();
                }
            }
            catch (EventLogNotFoundException e)
            {
                Trace.WriteLine("EXCEPTION: LogsUGBuilder: " + e.GetType().Name + ": " + e.Message);
                // The early return skips the closing trace; the two catches below let it run.
                return;
            }
            catch (EventLogException e)
            {
                Trace.WriteLine("EXCEPTION: LogsUGBuilder: " + e.GetType().Name + ": " + e.Message);
            }
            catch (Exception e)
            {
                Trace.WriteLine("ERROR: LogsUGBuilder: " + e.GetType().Name + ": " + e.Message + "\r\n" + e.StackTrace);
            }
            Trace.WriteLine("buildList");
        }
    }
}
