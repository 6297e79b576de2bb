// Stand-in for the domain's directory: the entries by DN, the rootDSE and the access rules, kept in the STUB_HOST file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace WindowsHost
{
    internal static class DirectoryState
    {
        public static JObject Directory(JObject state)
        {
            return HostState.Section(state, "directory");
        }

        public static JObject Entries(JObject state)
        {
            return HostState.Section(Directory(state), "entries");
        }

        /// <summary>
        /// The entry of that DN, matched without regard to case, or null.
        /// </summary>
        public static JObject Entry(JObject state, string dn)
        {
            return HostState.Find(Entries(state), dn)?.Value as JObject;
        }

        public static JObject RootDse(JObject state)
        {
            return HostState.Section(Directory(state), "rootDSE");
        }

        public static bool SecureLdap(JObject state)
        {
            return (bool?)HostState.Find(Directory(state), "secureLdap")?.Value ?? false;
        }

        public static List<object> Values(JObject entry, string attribute)
        {
            return HostState.Values(HostState.Find(entry, attribute)?.Value);
        }

        /// <summary>
        /// Writes the values under the attribute's stored name; no values removes it.
        /// </summary>
        public static void SetValues(JObject entry, string attribute, IEnumerable<object> values)
        {
            var list = values.ToList();
            var existing = HostState.Find(entry, attribute);
            var name = existing?.Name ?? attribute;
            existing?.Remove();
            if (list.Count > 0)
            {
                entry.Add(new JProperty(name, new JArray(list.Select(v => v is byte[] ? Convert.ToBase64String((byte[])v) : v))));
            }
        }

        public static bool HasValue(JObject entry, string attribute, string value)
        {
            return Values(entry, attribute).Any(v => string.Equals(v?.ToString(), value, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The entry's objectGUID, given to it on first use as the directory gives one to every
        /// object.
        /// </summary>
        public static string ObjectGuid(JObject entry)
        {
            var guid = Values(entry, "objectGUID").FirstOrDefault()?.ToString();
            if (guid == null)
            {
                guid = Guid.NewGuid().ToString();
                SetValues(entry, "objectGUID", new object[] { guid });
            }
            return guid;
        }

        /// <summary>
        /// Matches an LDAP filter of one equality item or an AND of them, as "(&amp;(a=b)(c = d))",
        /// without regard to case; values may carry \XX escapes.
        /// </summary>
        public static bool Matches(JObject entry, string filter)
        {
            var text = filter.Trim();
            if (text.StartsWith("(&"))
            {
                text = text.Substring(2, text.Length - 3);
            }
            var items = Regex.Matches(text, @"\(\s*([^()=&|!\s]+)\s*=\s*([^()]*?)\s*\)").Cast<Match>().ToList();
            if (items.Count == 0 || string.Concat(items.Select(m => m.Value)) != Regex.Replace(text, @"\)\s+\(", ")("))
            {
                throw new NotSupportedException("Filter not understood by the stand-in directory: " + filter);
            }
            return items.All(m => HasValue(entry, m.Groups[1].Value, Unescape(m.Groups[2].Value)));
        }

        private static string Unescape(string value)
        {
            return Regex.Replace(value, @"\\([0-9a-fA-F]{2})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
        }
    }
}
