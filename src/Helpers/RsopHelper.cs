/*
 * Queries the local computer's RSOP WMI namespace for registry policy settings. GetRSOPValue
 * returns the decoded value of the first setting whose Name matches. ListRSOP lists every
 * non-blank setting name. RegToString turns the raw byte value into text according to its
 * ValueType.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Text;

namespace Tulpep.Boardgent.Utils.Helpers
{
    public class RsopHelper
    {
        public static string GetRSOPValue(string GpoName)
        {
            var result = string.Empty;
            // Both queries fetch every RSOP_RegistryPolicySetting instance and filter in code, not
            // in the WQL.
            ManagementScope scope = new ManagementScope(@"\\.\root\RSOP\computer");
            SelectQuery query = new SelectQuery("SELECT * FROM RSOP_RegistryPolicySetting");
            using (ManagementObjectSearcher search = new ManagementObjectSearcher(scope, query))
            {
                using (ManagementObjectCollection results = search.Get())
                {
                    foreach (ManagementObject setting in results)
                    {
                        // Settings with no Name are skipped by the null-conditional, and the match
                        // is an exact, case-sensitive comparison.
                        if (setting["Name"]?.ToString().Equals(GpoName) == true)
                        {
                            // ValueType arrives as an object and is parsed from its string form;
                            // Value is cast straight to a byte array.
                            result = RegToString(int.Parse(setting["ValueType"].ToString()), (byte[])setting["Value"]);
                            break;
                        }
                        setting.Dispose();
                    }
                }
            }
            // Stays an empty string when no setting matches.
            return result;
        }

        public static List<string> ListRSOP()
        {
            var result = new List<string>();
            ManagementScope scope = new ManagementScope(@"\\.\root\RSOP\computer");
            SelectQuery query = new SelectQuery("SELECT * FROM RSOP_RegistryPolicySetting");
            using (ManagementObjectSearcher search = new ManagementObjectSearcher(scope, query))
            {
                using (ManagementObjectCollection results = search.Get())
                {
                    foreach (ManagementObject setting in results)
                    {
                        var name = setting["Name"]?.ToString();
                        if (!string.IsNullOrWhiteSpace(name))
                        {
                            // Each entry gets the "GPO: " prefix for display, and duplicate names
                            // are kept.
                            result.Add($"GPO: {name}");
                        }
                        setting.Dispose();
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Types 1 and 2 are decoded as UTF-16, types 4 and 5 as a 32-bit integer from the first 4
        /// bytes (big-endian for 5), and anything else as dash-separated hex.
        /// </summary>
        static private string RegToString(int valueType, byte[] value)
        {
            var ret = string.Empty;
            switch (valueType)
            {
                case 1:
                    // Any terminating zero bytes in the value come through as '\0' characters in
                    // the string.
                    ret = System.Text.Encoding.Unicode.GetString(value);
                    break;
                case 2:
                    ret = System.Text.Encoding.Unicode.GetString(value);
                    break;
                case 4:
                    ret = BitConverter.ToInt32(value, 0).ToString();
                    break;
                case 5:
                    // On a little-endian host, BitConverter reads the bytes 00 00 00 01 as
                    // 16777216, and NetworkToHostOrder reverses that to 1.
                    ret = System.Net.IPAddress.NetworkToHostOrder(BitConverter.ToInt32(value, 0)).ToString();
                    break;
                default:
                    // For example, the bytes 0A 1B become "0A-1B".
                    ret = BitConverter.ToString(value);
                    break;
            }
            return ret;
        }
    }
}
