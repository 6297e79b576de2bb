// Stand-in for the Windows machine itself: its state is the JSON file named by STUB_HOST, read on each call and written back after each change.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace WindowsHost
{
    internal static class HostState
    {
        private static string FilePath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("STUB_HOST");
                if (string.IsNullOrEmpty(path))
                {
                    throw new InvalidOperationException("STUB_HOST names no stand-in machine file");
                }
                return path;
            }
        }

        public static JObject Load()
        {
            return JObject.Parse(File.ReadAllText(FilePath));
        }

        public static void Save(JObject state)
        {
            File.WriteAllText(FilePath, state.ToString());
        }

        /// <summary>
        /// The property of that name, matched without regard to case, or null.
        /// </summary>
        public static JProperty Find(JObject parent, string name)
        {
            return parent?.Properties().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The object under that name, made when it is missing.
        /// </summary>
        public static JObject Section(JObject parent, string name)
        {
            var property = Find(parent, name);
            if (property == null)
            {
                property = new JProperty(name, new JObject());
                parent.Add(property);
            }
            return (JObject)property.Value;
        }

        /// <summary>
        /// A value or an array of values, as plain objects.
        /// </summary>
        public static List<object> Values(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return new List<object>();
            }
            var items = token is JArray array ? array.ToList() : new List<JToken> { token };
            return items.Select(item => item is JValue value ? value.Value : (object)item.ToString()).ToList();
        }
    }
}
