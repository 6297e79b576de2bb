// Stand-in for the firmware of Lenovo, HP and Dell computers: their WMI classes, computed from the "firmware" state of the STUB_HOST file (password, settings), and their methods run on it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace WindowsHost
{
    /// <summary>
    /// "firmware" holds password (for HP, in the form its encoding sends it), encoding (HP's
    /// SupportedEncoding) and settings (name to value). The vendor is the manufacturer of
    /// Win32_ComputerSystem. Dell's boot lists are plain DCIM_BootSourceSetting,
    /// DCIM_OrderedComponent (with GroupComponent, the InstanceID of its DCIM_BootConfigSetting)
    /// and DCIM_BootConfigSetting instances.
    /// </summary>
    internal static class Firmware
    {
        private const string Dell = @"root\DCIM\SYSMAN";

        private static string Vendor(JObject state)
        {
            var system = WmiState.Plain(state, WmiState.DefaultNamespace, "Win32_ComputerSystem").FirstOrDefault();
            var vendor = ((string)system?["Manufacturer"] ?? string.Empty).ToUpperInvariant();
            return vendor == "HEWLETT-PACKARD" ? "HP" : vendor;
        }

        private static JObject Settings(JObject firmware)
        {
            return HostState.Section(firmware, "settings");
        }

        private static bool Accepts(JObject firmware, string password)
        {
            return string.IsNullOrEmpty((string)firmware["password"]) || (string)firmware["password"] == password;
        }

        /// <summary>
        /// The vendor's classes in its namespace; null for any other class.
        /// </summary>
        public static JArray Instances(JObject state, string nameSpace, string className)
        {
            var firmware = HostState.Find(state, "firmware")?.Value as JObject;
            if (firmware == null)
            {
                return null;
            }
            var isSet = !string.IsNullOrEmpty((string)firmware["password"]);
            var settings = Settings(firmware).Properties().ToList();
            var key = $"{Vendor(state)}|{nameSpace}|{className}".ToLowerInvariant();
            switch (key)
            {
                case "lenovo|" + @"root\wmi|lenovo_biossetting":
                    return new JArray(settings.Select(s => new JObject { ["CurrentSetting"] = $"{s.Name},{s.Value}" }));
                case "lenovo|" + @"root\wmi|lenovo_biospasswordsettings":
                    return new JArray(new JObject { ["PasswordState"] = isSet ? 2 : 0 });
                case "lenovo|" + @"root\wmi|lenovo_setbiossetting":
                case "lenovo|" + @"root\wmi|lenovo_savebiossettings":
                case "lenovo|" + @"root\wmi|lenovo_setbiospassword":
                case "hp|" + @"root\hp\instrumentedbios|hp_biossettinginterface":
                case "dell inc.|" + @"root\dcim\sysman|dcim_biosservice":
                    return new JArray(new JObject());
                case "hp|" + @"root\hp\instrumentedbios|hp_biosenumeration":
                    return new JArray(settings.Select(s => new JObject { ["Name"] = s.Name, ["CurrentValue"] = s.Value }));
                case "hp|" + @"root\hp\instrumentedbios|hp_biossetting":
                    var password = new JObject { ["Name"] = "Setup Password", ["Value"] = "", ["IsSet"] = isSet ? 1 : 0, ["SupportedEncoding"] = new JArray((string)firmware["encoding"] ?? "utf-16") };
                    return new JArray(settings.Select(s => new JObject { ["Name"] = s.Name, ["Value"] = s.Value }).Concat(new[] { password }));
                case "dell inc.|" + @"root\dcim\sysman|dcim_biospassword":
                    return new JArray(new JObject { ["AttributeName"] = "AdminPwd", ["IsSet"] = isSet });
            }
            return null;
        }

        /// <summary>
        /// What follows the "&lt;encoding/&gt;" tag of an HP value.
        /// </summary>
        private static string Untagged(object value)
        {
            return Regex.Replace(value?.ToString() ?? string.Empty, @"^<[\w-]+/>", string.Empty);
        }

        public static Dictionary<string, object> Invoke(JObject state, JObject instance, string method, ManagementBaseObject inParameters)
        {
            var firmware = HostState.Section(state, "firmware");
            var settings = Settings(firmware);
            switch (method)
            {
                case "SetBiosSetting":
                    // "name,value,password,ascii,us;": staged until SaveBiosSettings.
                    var setting = ((string)inParameters["parameter"]).TrimEnd(';').Split(',');
                    if (HostState.Find(settings, setting[0]) == null)
                    {
                        return new Dictionary<string, object> { { "return", "Not Supported" } };
                    }
                    HostState.Section(firmware, "pending")[setting[0]] = setting[1];
                    return new Dictionary<string, object> { { "return", "Success" } };
                case "SaveBiosSettings":
                    var pending = HostState.Section(firmware, "pending");
                    firmware.Remove("pending");
                    if (!Accepts(firmware, ((string)inParameters["parameter"]).TrimEnd(';').Split(',')[0]))
                    {
                        return new Dictionary<string, object> { { "return", "Access Denied" } };
                    }
                    foreach (var change in pending.Properties())
                    {
                        settings[HostState.Find(settings, change.Name).Name] = change.Value;
                    }
                    return new Dictionary<string, object> { { "return", "Success" } };
                case "SetBiosPassword":
                    // "pap,old,new,ascii,us;"
                    var passwords = ((string)inParameters["parameter"]).TrimEnd(';').Split(',');
                    if (!Accepts(firmware, passwords[1]))
                    {
                        return new Dictionary<string, object> { { "return", "Access Denied" } };
                    }
                    firmware["password"] = passwords[2];
                    return new Dictionary<string, object> { { "return", "Success" } };
                case "SetBIOSSetting":
                    // HP: 0 done, 1 no such setting, 6 wrong password.
                    var name = (string)inParameters["Name"];
                    var known = name == "Setup Password" || HostState.Find(settings, name) != null;
                    // A known setting takes any value here, where the firmware's own interface
                    // also answers 5, invalid parameter, for a value the setting does not list.
                    var code = !known ? 1u : !Accepts(firmware, Untagged(inParameters["Password"])) ? 6u : 0u;
                    if (code == 0 && name == "Setup Password")
                    {
                        firmware["password"] = Untagged(inParameters["Value"]);
                    }
                    else if (code == 0)
                    {
                        settings[HostState.Find(settings, name).Name] = (string)inParameters["Value"];
                    }
                    return new Dictionary<string, object> { { "Return", code } };
                case "SetBIOSAttributes":
                    // Dell: the token must be the password; AdminPwd sets the password itself.
                    if (!Accepts(firmware, (string)inParameters["AuthorizationToken"]))
                    {
                        return new Dictionary<string, object> { { "ReturnValue", 2u } };
                    }
                    var names = (string[])inParameters["AttributeName"];
                    var values = (string[])inParameters["AttributeValue"];
                    for (var i = 0; i < names.Length; i++)
                    {
                        if (names[i] == "AdminPwd")
                        {
                            firmware["password"] = values[i];
                        }
                        else
                        {
                            settings[names[i]] = values[i];
                        }
                    }
                    return new Dictionary<string, object> { { "ReturnValue", 0u }, { "SetResult", names.Select(n => 0u).ToArray() } };
                case "ChangeBootOrder":
                    // Dell: the components of this list are numbered in the order given; the rest
                    // get sequence 0, out of the order.
                    if (!Accepts(firmware, (string)inParameters["AuthorizationToken"]))
                    {
                        return new Dictionary<string, object> { { "ReturnValue", 2u } };
                    }
                    var order = ((object[])inParameters["source"]).Select(s => s?.ToString()).ToList();
                    var components = WmiState.Instances(state, Dell, "DCIM_OrderedComponent").Where(c => (string)c["GroupComponent"] == (string)instance["InstanceID"]).ToList();
                    if (order.Any(o => !components.Any(c => (string)c["PartComponent"] == o)))
                    {
                        return new Dictionary<string, object> { { "ReturnValue", 1u } };
                    }
                    foreach (var component in components)
                    {
                        component["AssignedSequence"] = order.IndexOf((string)component["PartComponent"]) + 1;
                    }
                    return new Dictionary<string, object> { { "ReturnValue", 0u } };
            }
            throw new NotSupportedException("Firmware method " + method);
        }
    }
}
