// Stand-in for System.DirectoryServices.ActiveDirectory: the schema's classes and attributes, read from the schema entries of the STUB_HOST directory.
using System.Collections;
using System.Linq;
using Newtonsoft.Json.Linq;
using WindowsHost;

namespace System.DirectoryServices.ActiveDirectory
{
    public enum DirectoryContextType
    {
        Domain = 0,
        Forest = 1
    }

    public class DirectoryContext
    {
        public DirectoryContext(DirectoryContextType contextType, string name)
        {
        }
    }

    public class ActiveDirectorySchemaProperty
    {
        internal ActiveDirectorySchemaProperty(JObject entry)
        {
            Name = DirectoryState.Values(entry, "lDAPDisplayName").FirstOrDefault()?.ToString();
            CommonName = DirectoryState.Values(entry, "cn").FirstOrDefault()?.ToString();
            SchemaGuid = Guid.Parse(DirectoryState.Values(entry, "schemaIDGUID").First().ToString());
        }

        public string Name { get; }

        public string CommonName { get; }

        public Guid SchemaGuid { get; }
    }

    public class ReadOnlyActiveDirectorySchemaPropertyCollection : ReadOnlyCollectionBase
    {
        internal ReadOnlyActiveDirectorySchemaPropertyCollection(IEnumerable properties)
        {
            foreach (var property in properties)
            {
                InnerList.Add(property);
            }
        }

        public ActiveDirectorySchemaProperty this[int index] => (ActiveDirectorySchemaProperty)InnerList[index];
    }

    public class ActiveDirectorySchemaClass
    {
        private readonly JObject _state;
        private readonly JObject _entry;

        internal ActiveDirectorySchemaClass(JObject state, JObject entry)
        {
            _state = state;
            _entry = entry;
            SchemaGuid = Guid.Parse(DirectoryState.Values(entry, "schemaIDGUID").First().ToString());
        }

        public Guid SchemaGuid { get; }

        /// <summary>
        /// The attributes that the class's mustContain and mayContain name.
        /// </summary>
        public ReadOnlyActiveDirectorySchemaPropertyCollection GetAllProperties()
        {
            // Only this class's own mustContain and mayContain count here; the real
            // GetAllProperties also takes the attributes inherited from superclasses and auxiliary
            // classes and the system ones.
            var names = DirectoryState.Values(_entry, "mustContain").Concat(DirectoryState.Values(_entry, "mayContain")).Select(v => v.ToString()).ToList();
            var attributes = ActiveDirectorySchema.SchemaEntries(_state, "attributeSchema")
                .Where(a => names.Any(n => DirectoryState.HasValue(a, "lDAPDisplayName", n)))
                .Select(a => new ActiveDirectorySchemaProperty(a));
            return new ReadOnlyActiveDirectorySchemaPropertyCollection(attributes.ToList());
        }
    }

    public class ActiveDirectorySchema : IDisposable
    {
        private readonly JObject _state;

        private ActiveDirectorySchema(JObject state)
        {
            _state = state;
        }

        public static ActiveDirectorySchema GetSchema(DirectoryContext context)
        {
            // The context is ignored and the schema always comes from HostState.Load, while the
            // real GetSchema binds to the named domain or forest.
            return new ActiveDirectorySchema(HostState.Load());
        }

        internal static Collections.Generic.IEnumerable<JObject> SchemaEntries(JObject state, string objectClass)
        {
            var schemaDn = DirectoryState.Values(DirectoryState.RootDse(state), "schemaNamingContext").First().ToString();
            return DirectoryState.Entries(state).Properties()
                .Where(p => p.Name.EndsWith("," + schemaDn, StringComparison.OrdinalIgnoreCase))
                .Select(p => (JObject)p.Value)
                .Where(e => DirectoryState.HasValue(e, "objectClass", objectClass));
        }

        public ActiveDirectorySchemaClass FindClass(string ldapDisplayName)
        {
            var entry = SchemaEntries(_state, "classSchema").FirstOrDefault(e => DirectoryState.HasValue(e, "lDAPDisplayName", ldapDisplayName));
            if (entry == null)
            {
                // For an unknown class the real FindClass throws
                // ActiveDirectoryObjectNotFoundException, not InvalidOperationException.
                throw new InvalidOperationException($"The schema class {ldapDisplayName} does not exist.");
            }
            return new ActiveDirectorySchemaClass(_state, entry);
        }

        public void Dispose()
        {
        }
    }
}
