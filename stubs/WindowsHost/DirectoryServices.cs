// Stand-in for System.DirectoryServices: the LDAP provider over the STUB_HOST directory and the WinNT provider over its local accounts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Newtonsoft.Json.Linq;
using WindowsHost;

namespace System.DirectoryServices
{
    [Flags]
    public enum AuthenticationTypes
    {
        None = 0,
        Secure = 1,
        FastBind = 32,
        Sealing = 128
    }

    [Flags]
    public enum ActiveDirectoryRights
    {
        ReadProperty = 16,
        WriteProperty = 32
    }

    public enum ActiveDirectorySecurityInheritance
    {
        None = 0,
        All = 1
    }

    public class ActiveDirectoryAccessRule
    {
        public ActiveDirectoryAccessRule(IdentityReference identity, ActiveDirectoryRights adRights, AccessControlType type, Guid objectType, ActiveDirectorySecurityInheritance inheritanceType, Guid inheritedObjectType)
        {
            IdentityReference = identity;
            ActiveDirectoryRights = adRights;
            AccessControlType = type;
            ObjectType = objectType;
            InheritanceType = inheritanceType;
            InheritedObjectType = inheritedObjectType;
        }

        public IdentityReference IdentityReference { get; }
        public ActiveDirectoryRights ActiveDirectoryRights { get; }
        public AccessControlType AccessControlType { get; }
        public Guid ObjectType { get; }
        public ActiveDirectorySecurityInheritance InheritanceType { get; }
        public Guid InheritedObjectType { get; }
    }

    /// <summary>
    /// The rules added since the entry was read; CommitChanges stores them on the entry.
    /// </summary>
    public class ActiveDirectorySecurity
    {
        internal readonly List<ActiveDirectoryAccessRule> Added = new List<ActiveDirectoryAccessRule>();

        public void AddAccessRule(ActiveDirectoryAccessRule rule)
        {
            Added.Add(rule);
        }
    }

    public class PropertyValueCollection
    {
        internal readonly List<object> Items;
        internal bool Changed;

        internal PropertyValueCollection(IEnumerable<object> values)
        {
            Items = values.ToList();
        }

        public int Count => Items.Count;

        public object this[int index] => Items[index];

        public object Value
        {
            get { return Items.Count == 0 ? null : Items.Count == 1 ? Items[0] : Items.ToArray(); }
            set
            {
                Items.Clear();
                if (value is object[] values)
                {
                    Items.AddRange(values);
                }
                else if (value != null)
                {
                    Items.Add(value);
                }
                Changed = true;
            }
        }
    }

    public class PropertyCollection
    {
        private readonly Func<string, List<object>> _read;
        internal readonly Dictionary<string, PropertyValueCollection> Loaded = new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        internal PropertyCollection(Func<string, List<object>> read)
        {
            _read = read;
        }

        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                if (!Loaded.TryGetValue(propertyName, out var values))
                {
                    values = new PropertyValueCollection(_read(propertyName));
                    Loaded[propertyName] = values;
                }
                return values;
            }
        }
    }

    public class DirectoryEntries : IEnumerable
    {
        private readonly List<DirectoryEntry> _entries;

        internal DirectoryEntries(List<DirectoryEntry> entries)
        {
            _entries = entries;
        }

        public IEnumerator GetEnumerator()
        {
            return _entries.GetEnumerator();
        }
    }

    /// <summary>
    /// "LDAP://server", "LDAP://DN" or "LDAP://server/DN" for the directory; "WinNT://machine,Computer"
    /// and "WinNT://machine/account,user" for the local accounts.
    /// </summary>
    public class DirectoryEntry : IDisposable
    {
        private PropertyCollection _properties;
        private ActiveDirectorySecurity _security;

        /// <summary>
        /// Path stays null here, so the members that parse it throw, whereas the real parameterless
        /// entry binds to the root of the current domain.
        /// </summary>
        public DirectoryEntry()
        {
        }

        public DirectoryEntry(string path)
        {
            Path = path;
        }

        public string Path { get; set; }

        /// <summary>
        /// The value is stored but never used, and it starts at None, while the real entry defaults
        /// to Secure and binds with it.
        /// </summary>
        public AuthenticationTypes AuthenticationType { get; set; }

        private bool IsWinNT => Path.StartsWith("WinNT://", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The DN of an LDAP path; null for a server alone, which stands for the whole domain.
        /// </summary>
        internal string DistinguishedName
        {
            get
            {
                var rest = Path.Substring("LDAP://".Length);
                var slash = rest.IndexOf('/');
                if (slash >= 0)
                {
                    return rest.Substring(slash + 1);
                }
                return rest.Contains("=") ? rest : null;
            }
        }

        private string AccountName
        {
            get
            {
                var rest = Path.Substring("WinNT://".Length).Split(',')[0];
                var slash = rest.IndexOf('/');
                return slash >= 0 ? rest.Substring(slash + 1) : null;
            }
        }

        private JObject ReadEntry(JObject state)
        {
            var entry = DirectoryState.Entry(state, DistinguishedName ?? string.Empty);
            if (entry == null)
            {
                throw new COMException("There is no such object on the server.", unchecked((int)0x80072030));
            }
            return entry;
        }

        private static JObject Account(JObject state, string name)
        {
            var account = HostState.Find(HostState.Section(state, "accounts"), name)?.Value as JObject;
            if (account == null)
            {
                throw new COMException("The user name could not be found.", unchecked((int)0x800708AD));
            }
            return account;
        }

        public PropertyCollection Properties
        {
            get
            {
                return _properties ?? (_properties = new PropertyCollection(name => DirectoryState.Values(ReadEntry(HostState.Load()), name)));
            }
        }

        public ActiveDirectorySecurity ObjectSecurity => _security ?? (_security = new ActiveDirectorySecurity());

        public DirectoryEntries Children
        {
            get
            {
                // Any path gives the local accounts here, with no groups or other children and no
                // check that the path names a WinNT computer, unlike the real provider, which
                // lists the entry's own children.
                var machine = Path.Substring("WinNT://".Length).Split(',')[0];
                var accounts = HostState.Section(HostState.Load(), "accounts").Properties();
                return new DirectoryEntries(accounts.Select(a => new DirectoryEntry($"WinNT://{machine}/{a.Name}")).ToList());
            }
        }

        public object InvokeGet(string propertyName)
        {
            if (IsWinNT && propertyName.Equals("objectSID", StringComparison.OrdinalIgnoreCase))
            {
                var sid = new SecurityIdentifier((string)Account(HostState.Load(), AccountName)["objectSID"]);
                var bytes = new byte[sid.BinaryLength];
                sid.GetBinaryForm(bytes, 0);
                return bytes;
            }
            return Properties[propertyName].Value;
        }

        /// <summary>
        /// The WinNT provider's SetPassword; failures come wrapped, as from the real provider.
        /// </summary>
        public object Invoke(string methodName, params object[] args)
        {
            try
            {
                // Only the WinNT SetPassword is carried out; the real Invoke calls any method the
                // provider exposes.
                if (!IsWinNT || methodName != "SetPassword")
                {
                    throw new NotSupportedException(methodName);
                }
                var state = HostState.Load();
                // The password is stored with no length or complexity check, where the local
                // password policy can reject it on a real machine.
                Account(state, AccountName)["password"] = (string)args[0];
                HostState.Save(state);
                return null;
            }
            catch (Exception e)
            {
                throw new TargetInvocationException(e);
            }
        }

        public void CommitChanges()
        {
            var state = HostState.Load();
            var entry = ReadEntry(state);
            foreach (var property in (_properties?.Loaded ?? new Dictionary<string, PropertyValueCollection>()).Where(p => p.Value.Changed))
            {
                // Changed values replace the stored ones with no schema check, where the real
                // server rejects values that break the attribute's syntax.
                DirectoryState.SetValues(entry, property.Key, property.Value.Items);
                property.Value.Changed = false;
            }
            if (_security != null)
            {
                var rules = HostState.Section(DirectoryState.Directory(state), "security");
                var list = HostState.Find(rules, DistinguishedName)?.Value as JArray;
                if (list == null)
                {
                    list = new JArray();
                    rules.Add(DistinguishedName, list);
                }
                foreach (var rule in _security.Added)
                {
                    list.Add(JObject.FromObject(new
                    {
                        identity = rule.IdentityReference.Value,
                        rights = rule.ActiveDirectoryRights.ToString(),
                        type = rule.AccessControlType.ToString(),
                        objectType = rule.ObjectType,
                        inheritance = rule.InheritanceType.ToString(),
                        inheritedObjectType = rule.InheritedObjectType
                    }));
                }
                _security.Added.Clear();
            }
            HostState.Save(state);
        }

        public void Dispose()
        {
        }
    }

    public class ResultPropertyValueCollection
    {
        private readonly List<object> _values;

        internal ResultPropertyValueCollection(List<object> values)
        {
            _values = values;
        }

        public int Count => _values.Count;

        public object this[int index] => _values[index];
    }

    public class ResultPropertyCollection
    {
        private readonly Dictionary<string, List<object>> _values;

        internal ResultPropertyCollection(Dictionary<string, List<object>> values)
        {
            _values = values;
        }

        public ResultPropertyValueCollection this[string name] => new ResultPropertyValueCollection(_values.TryGetValue(name, out var values) ? values : new List<object>());
    }

    public class SearchResult
    {
        internal SearchResult(string path, Dictionary<string, List<object>> properties)
        {
            Path = path;
            Properties = new ResultPropertyCollection(properties);
        }

        public string Path { get; }

        public ResultPropertyCollection Properties { get; }

        public DirectoryEntry GetDirectoryEntry()
        {
            return new DirectoryEntry(Path);
        }
    }

    public class SearchResultCollection : IEnumerable, IDisposable
    {
        private readonly List<SearchResult> _results;

        internal SearchResultCollection(List<SearchResult> results)
        {
            _results = results;
        }

        public int Count => _results.Count;

        public IEnumerator GetEnumerator()
        {
            return _results.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Searches the whole subtree of the search root; deleted entries only with Tombstone.
    /// </summary>
    public class DirectorySearcher : IDisposable
    {
        private readonly DirectoryEntry _searchRoot;
        private readonly string _filter;

        public DirectorySearcher(DirectoryEntry searchRoot, string filter)
        {
            _searchRoot = searchRoot;
            _filter = filter;
        }

        public DirectoryEntry SearchRoot => _searchRoot;

        public StringCollection PropertiesToLoad { get; } = new StringCollection();

        public bool Tombstone { get; set; }

        public SearchResult FindOne()
        {
            return FindAll().Cast<SearchResult>().FirstOrDefault();
        }

        public SearchResultCollection FindAll()
        {
            // A null SearchRoot throws here, whereas the real searcher then searches the current
            // domain.
            var baseDn = _searchRoot.DistinguishedName;
            var results = new List<SearchResult>();
            foreach (var property in DirectoryState.Entries(HostState.Load()).Properties())
            {
                var entry = (JObject)property.Value;
                if (baseDn != null && !property.Name.EndsWith(baseDn, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if ((!Tombstone && DirectoryState.HasValue(entry, "isDeleted", "TRUE")) || !DirectoryState.Matches(entry, _filter))
                {
                    continue;
                }
                var loaded = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);
                foreach (var attribute in entry.Properties())
                {
                    // Only the entry's own attributes are loaded; the real searcher also returns
                    // adspath in every result.
                    if (PropertiesToLoad.Count == 0 || PropertiesToLoad.Cast<string>().Contains(attribute.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        loaded[attribute.Name] = HostState.Values(attribute.Value);
                    }
                }
                results.Add(new SearchResult("LDAP://" + property.Name, loaded));
            }
            return new SearchResultCollection(results);
        }

        public void Dispose()
        {
        }
    }
}
