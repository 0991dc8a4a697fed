/*
 * Stand-in for Windows' WMI (System.Management), used off Windows, where Mono's own assembly only
 * throws NotImplementedException. It holds only the members that the service and the console call.
 * "SELECT ... FROM <Class>" is answered from the file <Class>.txt in the folder that the
 * environment variable WMI_DATA_DIR names: one Name=Value line a property, one object a block,
 * blocks parted by a blank line. A class with no file fails as WMI does, with an exception.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementScope
    {
        private readonly string _path;

        public ManagementScope(string path)
        {
            _path = path;
        }

        /// <summary>
        /// The folder of class files stands for the local namespace; without it there is nothing
        /// to connect to.
        /// </summary>
        internal static string DataDirectory
        {
            get { return Environment.GetEnvironmentVariable("WMI_DATA_DIR") ?? ""; }
        }

        public void Connect()
        {
            if (!Directory.Exists(DataDirectory))
            {
                throw new ManagementException("Invalid namespace " + _path);
            }
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        public string QueryString { get; }
    }

    public class ManagementObjectSearcher
    {
        private readonly ObjectQuery _query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            _query = query;
        }

        public ManagementObjectCollection Get()
        {
            string className = Regex.Match(_query.QueryString, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
            string classFile = Path.Combine(ManagementScope.DataDirectory, className + ".txt");
            if (className.Length == 0 || !File.Exists(classFile))
            {
                throw new ManagementException("Invalid class " + className);
            }

            var objects = new ManagementObjectCollection();
            ManagementObject current = null;
            foreach (string line in File.ReadAllLines(classFile))
            {
                int equals = line.IndexOf('=');
                if (equals < 0)
                {
                    current = null;
                    continue;
                }
                if (current == null)
                {
                    current = new ManagementObject();
                    objects.Add(current);
                }
                current.Properties.Add(new PropertyData(line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim()));
            }
            return objects;
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>
    {
        private readonly List<ManagementObject> _objects = new List<ManagementObject>();

        internal void Add(ManagementObject managementObject)
        {
            _objects.Add(managementObject);
        }

        public IEnumerator<ManagementObject> GetEnumerator()
        {
            return _objects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ManagementObject
    {
        public PropertyDataCollection Properties { get; } = new PropertyDataCollection();
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, PropertyData> _properties = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);

        internal void Add(PropertyData property)
        {
            _properties[property.Name] = property;
        }

        /// <summary>
        /// A property that the class does not have fails as in WMI, with "Not found".
        /// </summary>
        public PropertyData this[string propertyName]
        {
            get
            {
                PropertyData property;
                if (!_properties.TryGetValue(propertyName, out property))
                {
                    throw new ManagementException("Not found");
                }
                return property;
            }
        }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }
}
