// Stand-in for the framework's System.Management (WMI), which Mono does not implement. Answers
// from the machine description (Machine.cs): a class exists when a key "<class>.<property>"
// does, and it then has one object whose missing properties read null.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using WindowsHost;

namespace System.Management
{
    public class ManagementScope
    {
        /// <summary>
        /// The path is ignored here; the framework's scope connects to the WMI namespace it names.
        /// </summary>
        public ManagementScope(string path)
        {
        }

        public bool IsConnected { get; private set; }

        /// <summary>
        /// Connected when there is a machine description.
        /// </summary>
        public void Connect()
        {
            IsConnected = Machine.Read() != null;
        }
    }

    public class SelectQuery
    {
        public SelectQuery(string className)
        {
            ClassName = className;
        }

        public string ClassName { get; private set; }
    }

    public class ManagementObjectSearcher
    {
        private readonly SelectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, SelectQuery query)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            var prefix = query.ClassName + ".";
            var properties = (Machine.Read() ?? new Dictionary<string, string>())
                .Where(pair => pair.Key.StartsWith(prefix))
                .ToDictionary(pair => pair.Key.Substring(prefix.Length), pair => pair.Value);
            var objects = new List<ManagementObject>();
            if (properties.Count > 0)
            {
                objects.Add(new ManagementObject(properties));
            }
            return new ManagementObjectCollection(objects);
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, string> properties;

        internal ManagementObject(Dictionary<string, string> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            get
            {
                string value;
                // An unknown property reads null and every value is a string, while the
                // framework's object throws ManagementException for an unknown property and gives
                // typed values.
                return properties.TryGetValue(propertyName, out value) ? value : null;
            }
        }
    }
}
