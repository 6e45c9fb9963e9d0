// Stand-in for WMI (System.Management), which Mono does not implement: only the members that
// Controllers/Sys.cs calls. The serial ports are the COM<n> files (the meter stand-in's links) in
// the working directory; each is a Win32_PnPEntity of class Ports and a Win32_SerialPort, its
// "Device Parameters" PortName kept in the registry as Windows does, and Disable takes it away.
using Microsoft.Win32;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string query)
        {
            this.query = query;
        }

        /// <summary>
        /// Answers SELECT * FROM {Win32_PnPEntity|Win32_SerialPort} WHERE {property} = '{value}'.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            Match match = Regex.Match(query, @"FROM (\w+) WHERE (\w+) ?= ?'((?:[^'\\]|\\.)*)'");
            string value = Regex.Unescape(match.Groups[3].Value);
            var ports = Directory.GetFiles(Directory.GetCurrentDirectory(), "COM*")
                .Select(Path.GetFileName)
                .Where(name => Regex.IsMatch(name, @"^COM\d+$") && File.Exists(name))
                .Select(name => new ManagementObject(match.Groups[1].Value, name));
            return new ManagementObjectCollection(ports.Where(o => Equals(o[match.Groups[2].Value], value)).ToList());
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>
    {
        private readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            this.items = items;
        }

        public IEnumerator<ManagementBaseObject> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ManagementBaseObject
    {
        public PropertyDataCollection Properties { get; } = new PropertyDataCollection();

        public object this[string propertyName]
        {
            // In this stub, an unknown property gives null, unlike WMI, which throws
            // ManagementException.
            get { return Properties[propertyName].Value; }
        }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public PropertyData this[string propertyName]
        {
            get { return new PropertyData(values.TryGetValue(propertyName, out object value) ? value : null); }
        }

        internal void Add(string propertyName, object value)
        {
            values[propertyName] = value;
        }
    }

    public class PropertyData
    {
        internal PropertyData(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private readonly string port;

        internal ManagementObject(string className, string port)
        {
            this.port = port;
            string deviceId = @"PTY\" + port;
            Properties.Add("DeviceID", className == "Win32_SerialPort" ? port : deviceId);
            Properties.Add("PNPDeviceID", deviceId);
            Properties.Add("PNPClass", "Ports");
            Properties.Add("Caption", "Serial port (" + port + ")");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Enum\" + deviceId + @"\Device Parameters"))
            {
                key.SetValue("PortName", port);
            }
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        /// <summary>
        /// Only Disable: the port's link goes, and ReturnValue is 0.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            // This stub ignores methodName and inParameters and deletes the link for any call,
            // whereas WMI runs the named method.
            File.Delete(port);
            var result = new ManagementBaseObject();
            result.Properties.Add("ReturnValue", 0u);
            return result;
        }
    }
}
