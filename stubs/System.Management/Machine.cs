// Stand-in for WMI itself: the objects Windows would report are read from a machine description,
// an XML file named by the environment variable SHM_MACHINE (see stubs/machine.xml):
//
//   <machine>
//     <namespace name="root\cimv2">
//       <class name="Win32_DiskDrive" base="CIM_DiskDrive">     base: optional, for queries on it
//         <object id="hdd">                                      id: optional, for <related>
//           <p name="Index" type="uint32">2</p>                  type: a CIM type (default string)
//           <related ref="hdd-counter"/>                         what GetRelated returns
//           <method name="X"><p name="ReturnValue" type="uint32">0</p></method>
//         </object>                                              InvokeMethod returns the <p>s
//       </class>
//     </namespace>
//     <image disk="2" file="hdd.img"/>                          read by stubs/win32 only (one
//                                                                line, attributes in this order)
//   </machine>
//
// An empty <p> is null. Arrays (type "uint8[]", "string[]" ...) hold numbers separated by white
// space (length="512" pads with zeros), or <v> children for strings, <object> children for
// objects. datetime values are CIM datetime strings, as WMI gives them. Queries are of the form
// SELECT * (or a list of properties) FROM class [WHERE property op value], the forms the program
// sends; an object path (new ManagementObject) is Class.Key="value".
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    static class Machine
    {
        static readonly object Gate = new object();
        static string loadedPath;
        static DateTime loadedTime;
        static XElement root;

        static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "string", typeof(string) }, { "datetime", typeof(string) }, { "reference", typeof(string) },
            { "boolean", typeof(bool) }, { "char16", typeof(char) }, { "real32", typeof(float) }, { "real64", typeof(double) },
            { "uint8", typeof(byte) }, { "sint8", typeof(sbyte) }, { "uint16", typeof(ushort) }, { "sint16", typeof(short) },
            { "uint32", typeof(uint) }, { "sint32", typeof(int) }, { "uint64", typeof(ulong) }, { "sint64", typeof(long) },
            { "object", typeof(ManagementBaseObject) }
        };

        static readonly Regex Wql = new Regex(@"^\s*SELECT\s+(?<props>\*|\w+(\s*,\s*\w+)*)\s+FROM\s+(?<class>\w+)"
            + @"(\s+WHERE\s+(?<prop>\w+)\s*(?<op><>|!=|<=|>=|=|<|>)\s*(?<value>'[^']*'|""[^""]*""|[-\w.]+))?\s*$", RegexOptions.IgnoreCase);

        static readonly Regex ObjectPath = new Regex(@"^(?<class>\w+)\.(?<key>\w+)=(""(?<text>(\\.|[^""\\])*)""|(?<number>[-\w.]+))$");

        // The description, read again when the variable names another file or the file changed.
        static XElement Root
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("SHM_MACHINE");
                if (string.IsNullOrEmpty(path))
                    throw new InvalidOperationException("WMI is not available: SHM_MACHINE names no machine description");
                lock (Gate)
                {
                    DateTime time = File.GetLastWriteTimeUtc(path);
                    if (root == null || path != loadedPath || time != loadedTime)
                    {
                        root = XElement.Load(path);
                        loadedPath = path;
                        loadedTime = time;
                    }
                    return root;
                }
            }
        }

        static bool Same(XElement e, string name) { return string.Equals((string)e.Attribute("name"), name, StringComparison.OrdinalIgnoreCase); }

        static XElement Namespace(string scope)
        {
            return Root.Elements("namespace").FirstOrDefault(n => Same(n, scope)) ?? throw new InvalidOperationException("Invalid namespace " + scope);
        }

        // A class is the one asked for, or derives from it through the base attributes.
        static bool IsA(XElement ns, XElement cls, string wanted)
        {
            for (int depth = 0; cls != null && depth < 16; depth++)
            {
                string name = (string)cls.Attribute("name"), parent = (string)cls.Attribute("base");
                if (string.Equals(name, wanted, StringComparison.OrdinalIgnoreCase) || string.Equals(parent, wanted, StringComparison.OrdinalIgnoreCase))
                    return true;
                cls = ns.Elements("class").FirstOrDefault(c => Same(c, parent));
            }
            return false;
        }

        internal static List<ManagementObject> Query(string scope, string wql)
        {
            Match m = Wql.Match(wql ?? "");
            if (!m.Success) throw new InvalidOperationException("Invalid query");
            XElement ns = Namespace(scope);
            string name = m.Groups["class"].Value;
            List<XElement> classes = ns.Elements("class").Where(c => IsA(ns, c, name)).ToList();
            if (classes.Count == 0) throw new InvalidOperationException("Invalid class " + name);
            string[] select = m.Groups["props"].Value == "*" ? null : m.Groups["props"].Value.Split(',').Select(s => s.Trim()).ToArray();

            var result = new List<ManagementObject>();
            foreach (XElement o in classes.SelectMany(c => c.Elements("object")))
            {
                if (m.Groups["prop"].Success)
                {
                    XElement p = o.Elements("p").FirstOrDefault(x => Same(x, m.Groups["prop"].Value));
                    if (p == null || !Compare(Value(p), m.Groups["op"].Value, m.Groups["value"].Value)) continue;
                }
                var item = new ManagementObject();
                Fill(item, o, select);
                result.Add(item);
            }
            return result;
        }

        // WQL compares quoted strings without regard to case, anything else as a number; null
        // matches nothing.
        static bool Compare(object value, string op, string literal)
        {
            if (value == null) return false;
            int c = literal[0] == '\'' || literal[0] == '"'
                ? string.Compare(Convert.ToString(value, CultureInfo.InvariantCulture), literal.Substring(1, literal.Length - 2), StringComparison.OrdinalIgnoreCase)
                : Convert.ToDecimal(value, CultureInfo.InvariantCulture).CompareTo(decimal.Parse(literal, CultureInfo.InvariantCulture));
            switch (op)
            {
                case "=": return c == 0;
                case "<": return c < 0;
                case ">": return c > 0;
                case "<=": return c <= 0;
                case ">=": return c >= 0;
                default: return c != 0;
            }
        }

        // An object path of the form Class.Key="value" (backslash escapes) or Class.Key=number.
        internal static XElement Find(string scope, string path)
        {
            Match m = ObjectPath.Match(path ?? "");
            if (!m.Success) throw new InvalidOperationException("Invalid object path");
            XElement ns = Namespace(scope);
            string key = m.Groups["text"].Success ? Regex.Replace(m.Groups["text"].Value, @"\\(.)", "$1") : m.Groups["number"].Value;
            return ns.Elements("class").Where(c => IsA(ns, c, m.Groups["class"].Value)).SelectMany(c => c.Elements("object"))
                .FirstOrDefault(o => o.Elements("p").Any(p => Same(p, m.Groups["key"].Value) && string.Equals(p.Value, key, StringComparison.OrdinalIgnoreCase)))
                ?? throw new InvalidOperationException("Not found");
        }

        internal static IEnumerable<XElement> Related(XElement o, string className)
        {
            foreach (XElement r in o.Elements("related"))
            {
                XElement target = Root.Descendants("object").FirstOrDefault(x => (string)x.Attribute("id") == (string)r.Attribute("ref"));
                XElement ns = target?.Ancestors("namespace").FirstOrDefault();
                if (target != null && target.Parent.Name == "class" && (className == null || IsA(ns, target.Parent, className)))
                    yield return target;
            }
        }

        // Gives the object the properties of its element (only the selected ones, when a list
        // was selected).
        internal static void Fill(ManagementBaseObject target, XElement o, string[] select)
        {
            target.Element = o;
            target.ClassPath = new ManagementPath { ClassName = o.Parent != null && o.Parent.Name == "class" ? (string)o.Parent.Attribute("name") : "__PARAMETERS" };
            foreach (XElement p in o.Elements("p"))
            {
                string name = (string)p.Attribute("name");
                if (select == null || select.Contains(name, StringComparer.OrdinalIgnoreCase))
                    target.Properties[name] = Value(p);
            }
        }

        static object Value(XElement p)
        {
            string type = (string)p.Attribute("type") ?? "string";
            bool array = type.EndsWith("[]");
            Type t;
            if (!Types.TryGetValue(array ? type.Substring(0, type.Length - 2) : type, out t)) throw new InvalidOperationException("Unknown type " + type);
            if (!array)
            {
                if (t == typeof(ManagementBaseObject)) return p.Element("object") == null ? null : Embedded(p.Element("object"));
                return p.Value.Length == 0 ? null : One(t, p.Value);
            }
            if (!p.HasElements && p.Value.Trim().Length == 0 && p.Attribute("length") == null) return null;
            object[] items = t == typeof(ManagementBaseObject) ? p.Elements("object").Select(Embedded).ToArray<object>()
                : t == typeof(string) ? p.Elements("v").Select(v => v.Value).ToArray<object>()
                : p.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(s => One(t, s)).ToArray();
            Array result = Array.CreateInstance(t, Math.Max(items.Length, (int?)p.Attribute("length") ?? 0));
            Array.Copy(items, result, items.Length);
            return result;
        }

        static object One(Type t, string text)
        {
            if (t == typeof(string)) return text;
            if (t == typeof(char)) return text[0];
            return Convert.ChangeType(text.Trim(), t, CultureInfo.InvariantCulture);
        }

        static ManagementBaseObject Embedded(XElement o)
        {
            var item = new ManagementBaseObject();
            Fill(item, o, null);
            return item;
        }
    }
}
