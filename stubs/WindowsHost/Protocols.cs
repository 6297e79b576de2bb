// Stand-in for System.DirectoryServices.Protocols: LDAP requests answered over the STUB_HOST directory as a domain controller answers them.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Newtonsoft.Json.Linq;
using WindowsHost;

namespace System.DirectoryServices.Protocols
{
    public enum ResultCode
    {
        Success = 0,
        AttributeOrValueExists = 20,
        NoSuchObject = 32,
        UnwillingToPerform = 53,
        EntryAlreadyExists = 68
    }

    public enum SearchScope
    {
        Base = 0,
        OneLevel = 1,
        Subtree = 2
    }

    public enum DirectoryAttributeOperation
    {
        Add = 0,
        Delete = 1,
        Replace = 2
    }

    public enum ExtendedDNFlag
    {
        HexString = 0,
        StandardString = 1
    }

    public class LdapDirectoryIdentifier
    {
        public LdapDirectoryIdentifier(string server, int portNumber)
        {
            // The server name is dropped and only the port is kept, where the real identifier
            // keeps it in Servers.
            PortNumber = portNumber;
        }

        public int PortNumber { get; }
    }

    public class DirectoryControl
    {
    }

    public class ExtendedDNControl : DirectoryControl
    {
        public ExtendedDNControl(ExtendedDNFlag flag)
        {
        }
    }

    public class DirectoryControlCollection : CollectionBase
    {
        public int Add(DirectoryControl control)
        {
            return List.Add(control);
        }
    }

    public class DirectoryAttribute : CollectionBase
    {
        public DirectoryAttribute()
        {
        }

        public DirectoryAttribute(string name, string value)
        {
            Name = name;
            Add(value);
        }

        public string Name { get; set; }

        public int Add(string value)
        {
            return List.Add(value);
        }

        public object[] GetValues(Type valuesType)
        {
            return InnerList.Cast<object>().Select(v => Convert.ChangeType(v, valuesType)).ToArray();
        }
    }

    public class DirectoryAttributeModification : DirectoryAttribute
    {
        public DirectoryAttributeOperation Operation { get; set; }
    }

    public class DirectoryAttributeCollection : CollectionBase
    {
        public int Add(DirectoryAttribute attribute)
        {
            return List.Add(attribute);
        }
    }

    public class DirectoryAttributeModificationCollection : CollectionBase
    {
        public int Add(DirectoryAttributeModification attribute)
        {
            return List.Add(attribute);
        }
    }

    public abstract class DirectoryRequest
    {
        public DirectoryControlCollection Controls { get; } = new DirectoryControlCollection();
    }

    public class SearchRequest : DirectoryRequest
    {
        public string DistinguishedName { get; set; }

        public StringCollection Attributes { get; } = new StringCollection();

        public SearchScope Scope { get; set; }
    }

    public class AddRequest : DirectoryRequest
    {
        public string DistinguishedName { get; set; }

        public DirectoryAttributeCollection Attributes { get; } = new DirectoryAttributeCollection();
    }

    public class ModifyRequest : DirectoryRequest
    {
        public string DistinguishedName { get; set; }

        public DirectoryAttributeModificationCollection Modifications { get; } = new DirectoryAttributeModificationCollection();
    }

    public abstract class DirectoryResponse
    {
        internal DirectoryResponse(ResultCode resultCode)
        {
            ResultCode = resultCode;
        }

        public ResultCode ResultCode { get; }
    }

    public class AddResponse : DirectoryResponse
    {
        internal AddResponse(ResultCode resultCode) : base(resultCode)
        {
        }
    }

    public class ModifyResponse : DirectoryResponse
    {
        internal ModifyResponse(ResultCode resultCode) : base(resultCode)
        {
        }
    }

    public class SearchResultAttributeCollection : DictionaryBase
    {
        public DirectoryAttribute this[string attributeName] => (DirectoryAttribute)Dictionary[attributeName.ToLowerInvariant()];

        internal void Add(DirectoryAttribute attribute)
        {
            Dictionary.Add(attribute.Name.ToLowerInvariant(), attribute);
        }
    }

    public class SearchResultEntry
    {
        public SearchResultAttributeCollection Attributes { get; } = new SearchResultAttributeCollection();
    }

    public class SearchResultEntryCollection : ReadOnlyCollectionBase
    {
        internal SearchResultEntryCollection(SearchResultEntry entry)
        {
            InnerList.Add(entry);
        }

        public SearchResultEntry this[int index] => (SearchResultEntry)InnerList[index];
    }

    public class SearchResponse : DirectoryResponse
    {
        internal SearchResponse(SearchResultEntry entry) : base(ResultCode.Success)
        {
            Entries = new SearchResultEntryCollection(entry);
        }

        public SearchResultEntryCollection Entries { get; }
    }

    public class DirectoryOperationException : Exception
    {
        public DirectoryOperationException(DirectoryResponse response, string message) : base(message)
        {
            Response = response;
        }

        public DirectoryResponse Response { get; }
    }

    /// <summary>
    /// Binds over LDAPS only when the stand-in directory has secure LDAP on; the first request
    /// binds when Bind was not called.
    /// </summary>
    public class LdapConnection : IDisposable
    {
        private readonly LdapDirectoryIdentifier _identifier;

        public LdapConnection(LdapDirectoryIdentifier identifier)
        {
            _identifier = identifier;
        }

        public void Bind()
        {
            // This throws InvalidOperationException, where the real Bind throws LdapException when
            // the server cannot be reached.
            if (_identifier.PortNumber == 636 && !DirectoryState.SecureLdap(HostState.Load()))
            {
                throw new InvalidOperationException("The LDAP server is unavailable.");
            }
        }

        public DirectoryResponse SendRequest(DirectoryRequest request)
        {
            Bind();
            var state = HostState.Load();
            switch (request)
            {
                case SearchRequest search:
                    return Search(state, search);
                case AddRequest add:
                    return Add(state, add);
                case ModifyRequest modify:
                    return Modify(state, modify);
            }
            throw new NotSupportedException(request.GetType().Name);
        }

        /// <summary>
        /// Base reads of the rootDSE or of one entry; with the extended-DN control a value that
        /// names an entry comes as "&lt;GUID=...&gt;;DN".
        /// </summary>
        private static SearchResponse Search(JObject state, SearchRequest request)
        {
            var dn = request.DistinguishedName ?? string.Empty;
            var entry = dn.Length == 0 ? DirectoryState.RootDse(state) : DirectoryState.Entry(state, dn);
            // Only base searches are served; a OneLevel or Subtree search, which a domain
            // controller answers with the entries below the DN, fails here as NoSuchObject.
            if (entry == null || request.Scope != SearchScope.Base)
            {
                throw new DirectoryOperationException(new ModifyResponse(ResultCode.NoSuchObject), "There is no such object on the server.");
            }
            var extended = request.Controls.OfType<ExtendedDNControl>().Any();
            var result = new SearchResultEntry();
            foreach (var property in entry.Properties())
            {
                if (request.Attributes.Count > 0 && !request.Attributes.Cast<string>().Contains(property.Name, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }
                var attribute = new DirectoryAttribute { Name = property.Name };
                foreach (var value in HostState.Values(property.Value).Select(v => v.ToString()))
                {
                    var named = extended ? DirectoryState.Entry(state, value) : null;
                    // The stored objectGUID text goes in as it is, whatever flag the control was
                    // given, where a domain controller writes hex digits for HexString and adds a
                    // SID part for objects that have one.
                    attribute.Add(named == null ? value : $"<GUID={DirectoryState.ObjectGuid(named)}>;{value}");
                }
                result.Attributes.Add(attribute);
            }
            HostState.Save(state);
            return new SearchResponse(result);
        }

        private static AddResponse Add(JObject state, AddRequest request)
        {
            var dn = request.DistinguishedName;
            if (DirectoryState.Entry(state, dn) != null)
            {
                throw new DirectoryOperationException(new AddResponse(ResultCode.EntryAlreadyExists), "The object exists.");
            }
            var parent = dn.Substring(dn.IndexOf(',') + 1);
            if (DirectoryState.Entry(state, parent) == null)
            {
                throw new DirectoryOperationException(new AddResponse(ResultCode.NoSuchObject), "There is no such object on the server.");
            }
            var entry = new JObject();
            // The RDN value is always stored as cn, whatever its attribute type, where a domain
            // controller stores it under the RDN's own naming attribute, such as ou for an "ou="
            // RDN.
            DirectoryState.SetValues(entry, "cn", new object[] { dn.Substring(dn.IndexOf('=') + 1, dn.IndexOf(',') - dn.IndexOf('=') - 1) });
            foreach (DirectoryAttribute attribute in request.Attributes)
            {
                DirectoryState.SetValues(entry, attribute.Name, attribute.GetValues(typeof(string)));
            }
            DirectoryState.ObjectGuid(entry);
            if (DirectoryState.HasValue(entry, "objectClass", "attributeSchema") && DirectoryState.Values(entry, "schemaIDGUID").Count == 0)
            {
                DirectoryState.SetValues(entry, "schemaIDGUID", new object[] { Guid.NewGuid().ToString() });
            }
            DirectoryState.Entries(state).Add(dn, entry);
            HostState.Save(state);
            return new AddResponse(ResultCode.Success);
        }

        /// <summary>
        /// On the rootDSE only SchemaUpdateNow is taken; on an entry, adding a value it holds
        /// already fails with AttributeOrValueExists.
        /// </summary>
        private static ModifyResponse Modify(JObject state, ModifyRequest request)
        {
            var dn = request.DistinguishedName ?? string.Empty;
            var modifications = request.Modifications.Cast<DirectoryAttributeModification>().ToList();
            if (dn.Length == 0)
            {
                // A domain controller also takes other rootDSE operations, and here
                // SchemaUpdateNow is accepted without changing the state.
                if (modifications.Any(m => !m.Name.Equals("SchemaUpdateNow", StringComparison.OrdinalIgnoreCase)))
                {
                    throw new DirectoryOperationException(new ModifyResponse(ResultCode.UnwillingToPerform), "The server is unwilling to process the request.");
                }
                return new ModifyResponse(ResultCode.Success);
            }
            var entry = DirectoryState.Entry(state, dn);
            if (entry == null)
            {
                throw new DirectoryOperationException(new ModifyResponse(ResultCode.NoSuchObject), "There is no such object on the server.");
            }
            foreach (var modification in modifications)
            {
                var values = modification.GetValues(typeof(string));
                var current = DirectoryState.Values(entry, modification.Name);
                switch (modification.Operation)
                {
                    case DirectoryAttributeOperation.Add:
                        if (values.Any(v => DirectoryState.HasValue(entry, modification.Name, (string)v)))
                        {
                            throw new DirectoryOperationException(new ModifyResponse(ResultCode.AttributeOrValueExists), "The specified value already exists.");
                        }
                        DirectoryState.SetValues(entry, modification.Name, current.Concat(values));
                        break;
                    case DirectoryAttributeOperation.Delete:
                        // Deleting a value the entry does not hold succeeds here, where an LDAP
                        // server answers noSuchAttribute.
                        DirectoryState.SetValues(entry, modification.Name, values.Length == 0 ? new object[0] : current.Where(c => !values.Contains(c?.ToString())));
                        break;
                    default:
                        DirectoryState.SetValues(entry, modification.Name, values);
                        break;
                }
            }
            HostState.Save(state);
            return new ModifyResponse(ResultCode.Success);
        }

        public void Dispose()
        {
        }
    }
}
