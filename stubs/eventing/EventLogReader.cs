// Stand-in for the part of System.Diagnostics.Eventing.Reader that the log builders call; Mono's
// System.Core has none of it. Compiled into the program off Windows only (on Windows the real
// types stay). A log is read from %windir%\System32\winevt\Logs\<channel>.xml, holding the events
// as `wevtutil qe <channel> /f:xml` exports them ('/' in a channel's name written %4).
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType
    {
        LogName = 1
    }

    public class EventLogException : Exception
    {
        public EventLogException(string message) : base(message)
        {
        }
    }

    public class EventLogNotFoundException : EventLogException
    {
        public EventLogNotFoundException(string message) : base(message)
        {
        }
    }

    public class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType)
        {
            Path = path;
        }

        internal string Path { get; private set; }
    }

    public class EventRecord
    {
        private readonly XmlElement _event;

        internal EventRecord(XmlElement evt)
        {
            _event = evt;
        }

        private XmlElement SystemChild(string name)
        {
            foreach (XmlNode node in _event.GetElementsByTagName(name))
                if (node.ParentNode.LocalName == "System")
                    return (XmlElement)node;
            return null;
        }

        public int Id
        {
            get { return int.Parse(SystemChild("EventID").InnerText); }
        }

        public string ProviderName
        {
            get { return SystemChild("Provider")?.GetAttribute("Name"); }
        }

        // SystemTime is UTC; EventRecord gives local time.
        public DateTime? TimeCreated
        {
            get
            {
                XmlElement time = SystemChild("TimeCreated");
                if (time == null || time.GetAttribute("SystemTime").Length == 0)
                    return null;
                return XmlConvert.ToDateTime(time.GetAttribute("SystemTime"), XmlDateTimeSerializationMode.Local);
            }
        }

        public string ToXml()
        {
            return _event.OuterXml;
        }
    }

    public class EventLogReader
    {
        private readonly Queue<EventRecord> _events = new Queue<EventRecord>();

        public EventLogReader(EventLogQuery eventQuery)
        {
            string file = System.IO.Path.Combine(Environment.GetEnvironmentVariable("windir") ?? "", "System32", "winevt", "Logs", eventQuery.Path.Replace("/", "%4") + ".xml");
            if (!File.Exists(file))
                throw new EventLogNotFoundException("The specified channel could not be found: " + eventQuery.Path);

            // The export is a sequence of Event elements with no root element. XmlTextReader keeps
            // the CR of CRLF line ends in the text, as EventRecord.ToXml gives it.
            XmlDocument doc = new XmlDocument();
            using (XmlTextReader reader = new XmlTextReader(File.OpenRead(file), XmlNodeType.Element, null))
            {
                reader.MoveToContent();
                while (!reader.EOF)
                {
                    if (reader.NodeType == XmlNodeType.Element)
                        _events.Enqueue(new EventRecord((XmlElement)doc.ReadNode(reader)));
                    else
                        reader.Read();
                }
            }
        }

        public EventRecord ReadEvent()
        {
            return _events.Count > 0 ? _events.Dequeue() : null;
        }
    }
}
