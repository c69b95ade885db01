// Stand-in for the WMI classes of the .NET Framework's System.Management, with only the members
// StorageHealthMonitor uses. Everything is answered from the machine description (Machine.cs);
// failures throw, with WMI's own words (Invalid namespace, Invalid class, Not found).
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace System.Management
{
    /// <summary>
    /// Looks the object up at once, so a bad scope or path throws in this constructor;
    /// System.Management binds the object only when it is first used, so the error shows up later
    /// there.
    /// </summary>
    public class ManagementScope
    {
        internal readonly string Path;
        public ManagementScope(string path) { Path = path; }
    }

    public class ObjectQuery
    {
        internal readonly string Text;
        public ObjectQuery(string query) { Text = query; }
    }

    public class ObjectGetOptions { }

    public class InvokeMethodOptions { }

    public class ManagementPath
    {
        public string ClassName { get; internal set; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly ManagementScope scope;
        readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) { this.scope = scope; this.query = query; }

        public ManagementObjectCollection Get() { return new ManagementObjectCollection(Machine.Query(scope.Path, query.Text)); }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly IEnumerable<ManagementBaseObject> items;

        internal ManagementObjectCollection(IEnumerable<ManagementBaseObject> items) { this.items = items; }

        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }

        public void Dispose() { }
    }

    public class ManagementBaseObject : IDisposable
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal XElement Element;

        internal ManagementBaseObject() { }

        public ManagementPath ClassPath { get; internal set; }

        public object this[string propertyName]
        {
            get
            {
                object value;
                // An unknown property name throws InvalidOperationException with "Not found" in
                // this stub; System.Management throws ManagementException with the not-found code
                // instead.
                if (!Properties.TryGetValue(propertyName, out value)) throw new InvalidOperationException("Not found");
                return value;
            }
            set { Properties[propertyName] = value; }
        }

        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject() { }

        public ManagementObject(string scopeString, string pathString, ObjectGetOptions options)
        {
            Machine.Fill(this, Machine.Find(scopeString, pathString), null);
        }

        XElement Method(string methodName)
        {
            return Element.Elements("method").FirstOrDefault(m => string.Equals((string)m.Attribute("name"), methodName, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("Not found");
        }

        // The in-parameters are taken but change nothing: the description holds each method's
        // result.
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            Method(methodName);
            return new ManagementBaseObject { ClassPath = new ManagementPath { ClassName = "__PARAMETERS" } };
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            var result = new ManagementBaseObject();
            Machine.Fill(result, Method(methodName), null);
            return result;
        }

        public ManagementObjectCollection GetRelated(string relatedClass)
        {
            return new ManagementObjectCollection(Machine.Related(Element, relatedClass).Select(o =>
            {
                var item = new ManagementObject();
                Machine.Fill(item, o, null);
                return item;
            }).ToList());
        }
    }

    public static class ManagementDateTimeConverter
    {
        // A CIM datetime, yyyymmddHHMMSS.mmmmmmsUUU: the writer's local time and its offset from
        // UTC in minutes; the result is in this machine's local time.
        public static DateTime ToDateTime(string dmtfDate)
        {
            try
            {
                DateTime time = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
                int offset = int.Parse(dmtfDate.Substring(21, 4), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
                return DateTime.SpecifyKind(time.AddMinutes(-offset), DateTimeKind.Utc).ToLocalTime();
            }
            catch (FormatException)
            {
                throw new ArgumentOutOfRangeException(nameof(dmtfDate));
            }
        }
    }
}
