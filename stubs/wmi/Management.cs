// Stand-in for the part of System.Management (WMI) that the collectors call; Mono's
// System.Management throws NotImplementedException for every query. Compiled into the program off
// Windows only (on Windows the real assembly stays). It answers from the instances saved in
// %windir%\System32\wbem\<class>.xml, matching class and property names without regard to case,
// and applies WHERE conditions of the form property = 'text' or number, joined by AND.
//
// <instances>
//   <instance>
//     <property name="Name">data</property>                      a value, given as text
//     <property name="Trustee"><object>...</object></property>   an embedded object
//     <property name="DACL"><array><object>...</object></array></property>
//     <method name="GetSecurityDescriptor"><property .../></method>   a method's result
//   </instance>
// </instances>
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace System.Management
{
    public enum ImpersonationLevel
    {
        Impersonate = 3
    }

    public enum AuthenticationLevel
    {
        Packet = 4
    }

    public class ConnectionOptions
    {
        public ImpersonationLevel Impersonation { get; set; }
        public AuthenticationLevel Authentication { get; set; }
    }

    public class InvokeMethodOptions
    {
    }

    public class ManagementScope
    {
        public ManagementScope(string path, ConnectionOptions options)
        {
            Path = path;
        }

        public string Path { get; private set; }
        public bool IsConnected { get; private set; }

        /// <summary>
        /// Only sets the flag; nothing is contacted and it cannot fail, unlike System.Management,
        /// whose Connect reaches the WMI namespace and throws when it cannot.
        /// </summary>
        public void Connect()
        {
            IsConnected = true;
        }
    }

    public class ManagementBaseObject
    {
        private readonly XmlElement _element;

        internal ManagementBaseObject(XmlElement element)
        {
            _element = element;
        }

        private static XmlElement Child(XmlElement parent, string tag, string name)
        {
            return parent.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.Name == tag && string.Equals(e.GetAttribute("name"), name, StringComparison.OrdinalIgnoreCase));
        }

        internal static object Value(XmlElement property)
        {
            XmlElement inner = property.ChildNodes.OfType<XmlElement>().FirstOrDefault();
            if (inner == null)
                return property.InnerText;
            if (inner.Name == "array")
                return inner.ChildNodes.OfType<XmlElement>().Select(e => new ManagementBaseObject(e)).ToArray();
            return new ManagementBaseObject(inner);
        }

        /// <summary>A property the instance does not hold is null.</summary>
        public object this[string propertyName]
        {
            get
            {
                XmlElement property = Child(_element, "property", propertyName);
                // Leaf values come back as strings, never the typed values such as UInt32 that
                // System.Management returns; a missing property gives null where System.Management
                // throws ManagementException.
                return property == null ? null : Value(property);
            }
        }

        internal ManagementBaseObject Method(string methodName)
        {
            XmlElement method = Child(_element, "method", methodName);
            if (method == null)
                throw new InvalidOperationException("Method not found: " + methodName);
            return new ManagementBaseObject(method);
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(XmlElement element) : base(element)
        {
        }

        /// <summary>
        /// Ignores inParameters and options and runs nothing, returning the saved method element,
        /// where System.Management executes the WMI method.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            return Method(methodName);
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }

        /// <summary>The saved instances of a class; none when no file is saved for it.</summary>
        internal static ManagementObjectCollection Instances(string className, Func<ManagementObject, bool> where)
        {
            string dir = Path.Combine(Environment.GetEnvironmentVariable("windir") ?? "", "System32", "wbem");
            string file = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.xml").FirstOrDefault(f =>
                string.Equals(Path.GetFileNameWithoutExtension(f), className, StringComparison.OrdinalIgnoreCase)) : null;
            List<ManagementObject> objects = new List<ManagementObject>();
            if (file != null)
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                foreach (XmlElement instance in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
                    objects.Add(new ManagementObject(instance));
            }
            return new ManagementObjectCollection(objects.Where(where).ToList());
        }
    }

    public class ManagementObjectSearcher
    {
        private static readonly Regex Select = new Regex(@"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(.*))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Condition = new Regex(@"^\s*(\w+)\s*=\s*(?:'((?:[^'\\]|\\.)*)'|(-?\d+))\s*$");
        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        /// <summary>
        /// The scope is ignored, unlike System.Management, which queries that namespace.
        /// </summary>
        public ManagementObjectSearcher(string scope, string queryString)
        {
            _query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match select = Select.Match(_query);
            if (!select.Success)
                throw new InvalidOperationException("Invalid query: " + _query);

            List<KeyValuePair<string, string>> conditions = new List<KeyValuePair<string, string>>();
            if (select.Groups[2].Success)
            {
                foreach (string part in Regex.Split(select.Groups[2].Value, @"\s+and\s+", RegexOptions.IgnoreCase))
                {
                    Match condition = Condition.Match(part);
                    if (!condition.Success)
                        throw new InvalidOperationException("Invalid query: " + _query);
                    string value = condition.Groups[2].Success ? Regex.Replace(condition.Groups[2].Value, @"\\(.)", "$1") : condition.Groups[3].Value;
                    conditions.Add(new KeyValuePair<string, string>(condition.Groups[1].Value, value));
                }
            }

            return ManagementObjectCollection.Instances(select.Groups[1].Value, obj =>
                conditions.All(c => string.Equals(obj[c.Key]?.ToString(), c.Value, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public class ManagementClass
    {
        private readonly string _className;

        /// <summary>path: [\\server\namespace:]class</summary>
        public ManagementClass(string path)
        {
            _className = path.Substring(path.LastIndexOf(':') + 1);
        }

        public ManagementObjectCollection GetInstances()
        {
            return ManagementObjectCollection.Instances(_className, obj => true);
        }
    }
}
