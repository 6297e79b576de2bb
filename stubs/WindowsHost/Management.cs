// Stand-in for System.Management: WMI instances by namespace and class from the STUB_HOST file, and their methods run on the device state there.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using WindowsHost;

namespace System.Management
{
    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            Path = path;
        }

        public string Path { get; set; }
    }

    public class ManagementScope
    {
        public ManagementScope(string path)
        {
            Path = new ManagementPath(path);
        }

        public ManagementPath Path { get; set; }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        public string QueryString { get; set; }
    }

    public class SelectQuery : ObjectQuery
    {
        public SelectQuery(string queryOrClassName) : base(queryOrClassName)
        {
        }
    }

    public class InvokeMethodOptions
    {
    }

    /// <summary>
    /// A bag of properties: an instance as read, or a method's in or out parameters. A property
    /// the bag does not hold reads as null.
    /// </summary>
    public class ManagementBaseObject : IDisposable
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            // A name the bag does not hold reads as null and setting one adds it, where
            // System.Management throws a ManagementException for a property the object does not
            // define.
            get { return Values.TryGetValue(propertyName, out var value) ? value : null; }
            set { Values[propertyName] = value; }
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// An instance; its methods run on the STUB_HOST state and write it back.
    /// </summary>
    public class ManagementObject : ManagementBaseObject
    {
        internal string Namespace;
        internal string ClassName;
        internal int Index;

        /// <summary>
        /// Built from whichever property the bag holds first, where System.Management forms the
        /// path from the class's key properties.
        /// </summary>
        public ManagementPath Path => new ManagementPath($@"\\.\{Namespace}:{ClassName}.{Values.Keys.FirstOrDefault()}=""{Values.Values.FirstOrDefault()}""");

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            // The method name is ignored and an empty bag comes back, where System.Management
            // gives the method's declared in-parameters.
            return new ManagementBaseObject();
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            var state = HostState.Load();
            var instance = (JObject)WmiState.Instances(state, Namespace, ClassName)[Index];
            var result = WmiState.Invoke(state, ClassName, instance, methodName, inParameters ?? new ManagementBaseObject());
            HostState.Save(state);
            var outParameters = new ManagementBaseObject();
            foreach (var value in result)
            {
                outParameters[value.Key] = value.Value;
            }
            return outParameters;
        }
    }

    public class ManagementClass : ManagementObject
    {
        private readonly string _path;

        public ManagementClass(string path)
        {
            _path = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            var at = _path.LastIndexOf(':');
            return WmiState.Query(at < 0 ? WmiState.DefaultNamespace : _path.Substring(0, at), at < 0 ? _path : _path.Substring(at + 1), null, null);
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public int Count => _objects.Count;

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(_objects.GetEnumerator());
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }

        public class ManagementObjectEnumerator : IEnumerator
        {
            private List<ManagementObject>.Enumerator _inner;

            internal ManagementObjectEnumerator(List<ManagementObject>.Enumerator inner)
            {
                _inner = inner;
            }

            public ManagementBaseObject Current => _inner.Current;

            object IEnumerator.Current => Current;

            public bool MoveNext()
            {
                return _inner.MoveNext();
            }

            public void Reset()
            {
                throw new NotSupportedException();
            }
        }
    }

    /// <summary>
    /// Runs "SELECT * FROM Class", with an optional "WHERE Prop='value'".
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _namespace;
        private readonly string _query;

        public ManagementObjectSearcher(ObjectQuery query) : this(new ManagementScope(WmiState.DefaultNamespace), query)
        {
        }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            _namespace = scope.Path.Path;
            _query = query.QueryString;
        }

        public ManagementObjectCollection Get()
        {
            // Only this one query form is read here, where System.Management passes any WQL query
            // on to the service.
            var match = Regex.Match(_query, @"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'([^']*)')?\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new NotSupportedException("Query not understood by the stand-in WMI: " + _query);
            }
            return WmiState.Query(_namespace, match.Groups[1].Value, match.Groups[2].Success ? match.Groups[2].Value : null, match.Groups[3].Value);
        }

        public void Dispose()
        {
        }
    }

    public static class ManagementDateTimeConverter
    {
        /// <summary>
        /// DMTF "yyyyMMddHHmmss.ffffff+UUU" (UUU: minutes from UTC) to local time.
        /// </summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            // Fields written as asterisks, which the real converter accepts, fail this match and
            // throw here.
            var match = Regex.Match(dmtfDate ?? string.Empty, @"^(\d{14})\.(\d{6})([+-])(\d{3})$");
            if (!match.Success)
            {
                throw new ArgumentOutOfRangeException(nameof(dmtfDate));
            }
            var local = DateTime.ParseExact(match.Groups[1].Value, "yyyyMMddHHmmss", CultureInfo.InvariantCulture).AddTicks(long.Parse(match.Groups[2].Value) * 10);
            var offset = int.Parse(match.Groups[4].Value) * (match.Groups[3].Value == "-" ? -1 : 1);
            return DateTime.SpecifyKind(local.AddMinutes(-offset), DateTimeKind.Utc).ToLocalTime();
        }
    }
}
