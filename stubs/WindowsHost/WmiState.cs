// Stand-in for the WMI service: the instances of the STUB_HOST file under "wmi", by namespace and class, and the devices whose methods they carry.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Newtonsoft.Json.Linq;

namespace WindowsHost
{
    internal static class WmiState
    {
        public const string DefaultNamespace = @"root\cimv2";

        /// <summary>
        /// The devices behind the classes whose methods the library calls, by class name.
        /// </summary>
        private static readonly Dictionary<string, Func<JObject, JObject, string, ManagementBaseObject, Dictionary<string, object>>> _devices =
            new Dictionary<string, Func<JObject, JObject, string, ManagementBaseObject, Dictionary<string, object>>>(StringComparer.OrdinalIgnoreCase)
            {
                { "Win32_EncryptableVolume", BitLocker.Volume },
                { "Win32_Tpm", BitLocker.Tpm },
                { "Lenovo_SetBiosSetting", Firmware.Invoke },
                { "Lenovo_SaveBiosSettings", Firmware.Invoke },
                { "Lenovo_SetBiosPassword", Firmware.Invoke },
                { "HP_BIOSSettingInterface", Firmware.Invoke },
                { "DCIM_BIOSService", Firmware.Invoke },
                { "DCIM_BootConfigSetting", Firmware.Invoke }
            };

        /// <summary>
        /// "\\.\root\CIMV2", "root/cimv2" and "root\cimv2" name the same namespace.
        /// </summary>
        public static string Namespace(string path)
        {
            var name = path.Replace('/', '\\');
            if (name.StartsWith(@"\\"))
            {
                name = name.Substring(name.IndexOf('\\', 2) + 1);
            }
            return name;
        }

        /// <summary>
        /// The firmware's computed classes first, then the plain instances of the file.
        /// </summary>
        public static JArray Instances(JObject state, string nameSpace, string className)
        {
            var firmware = Firmware.Instances(state, Namespace(nameSpace).ToLowerInvariant(), className);
            return firmware ?? Plain(state, nameSpace, className);
        }

        public static JArray Plain(JObject state, string nameSpace, string className)
        {
            var classes = HostState.Find(HostState.Section(state, "wmi"), Namespace(nameSpace))?.Value as JObject;
            return HostState.Find(classes, className)?.Value as JArray ?? new JArray();
        }

        public static ManagementObjectCollection Query(string nameSpace, string className, string whereProperty, string whereValue)
        {
            var objects = new List<ManagementObject>();
            var instances = Instances(HostState.Load(), nameSpace, className);
            for (var i = 0; i < instances.Count; i++)
            {
                var instance = (JObject)instances[i];
                if (whereProperty != null && !string.Equals(ToValue(HostState.Find(instance, whereProperty)?.Value)?.ToString(), whereValue, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var item = new ManagementObject { Namespace = Namespace(nameSpace), ClassName = className, Index = i };
                foreach (var property in instance.Properties())
                {
                    item[property.Name] = ToValue(property.Value);
                }
                objects.Add(item);
            }
            return new ManagementObjectCollection(objects);
        }

        public static Dictionary<string, object> Invoke(JObject state, string className, JObject instance, string method, ManagementBaseObject inParameters)
        {
            if (!_devices.TryGetValue(className, out var device))
            {
                throw new NotSupportedException($"{className} has no methods in the stand-in WMI");
            }
            return device(state, instance, method, inParameters);
        }

        /// <summary>
        /// JSON to WMI values: arrays of small numbers are bytes, other arrays strings.
        /// </summary>
        public static object ToValue(JToken token)
        {
            if (token is JArray array)
            {
                // Element type is guessed from the values: an array of integers all within 0..255,
                // or an empty one, gives byte[], even for a property WMI declares as uint32[] or
                // string[]. Real WMI returns the type the class declares.
                if (array.All(t => t.Type == JTokenType.Integer && (long)t >= 0 && (long)t <= 255))
                {
                    return array.Select(t => (byte)(long)t).ToArray();
                }
                return array.Select(t => t.ToString()).ToArray();
            }
            return (token as JValue)?.Value;
        }
    }
}
