using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tulpep.Boardgent.Utils.Tests
{
    /// <summary>
    /// Base of every test: a fresh temporary folder, and the policy and user keys of the registry
    /// emptied. HKLM (MONO_REGISTRY_PATH) and HKCU (under HOME) live in the temporary folder
    /// that test.runsettings sets, so the machine's own registry is never written. stubs/bin, with the
    /// cmd.exe and powershell.exe stand-ins, comes first on PATH.
    /// </summary>
    public abstract class TestHost : IDisposable
    {
        protected const string Pc1 = "CN=PC1,OU=Workstations,DC=corp,DC=local";
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "boardgent-test-" + Guid.NewGuid().ToString("N"));
        protected readonly Logging Logging = new Logging(true);

        static TestHost()
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        protected TestHost()
        {
            Directory.CreateDirectory(Folder);
            ClearRegistry();
        }

        public virtual void Dispose()
        {
            ClearRegistry();
            Directory.Delete(Folder, true);
        }

        private static void ClearRegistry()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Policies", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Tulpep", false);
        }

        /// <summary>
        /// A domain with one client computer PC1 in the Workstations unit, a server, a computer with
        /// no operating system, a deleted computer, the schema's computer class, and the local
        /// Administrator. Expiry times are Unix seconds, as the directory holds them.
        /// </summary>
        protected const string Domain = @"
            'directory': {
                'secureLdap': true,
                'rootDSE': { 'schemaNamingContext': 'CN=Schema,CN=Configuration,DC=corp,DC=local' },
                'entries': {
                    'DC=corp,DC=local': { 'objectClass': 'domain' },
                    'OU=Workstations,DC=corp,DC=local': { 'objectCategory': 'organizationalUnit', 'ou': 'Workstations' },
                    'CN=PC1,OU=Workstations,DC=corp,DC=local': { 'objectCategory': 'computer', 'objectClass': 'computer', 'cn': 'PC1', 'name': 'PC1', 'sAMAccountName': 'PC1$',
                        'operatingSystem': 'Windows 11 Pro', 'boardgentWindowsAdmPwd': 'old-admin', 'boardgentWindowsAdmPwdExpirationTime': 1000 },
                    'CN=SRV1,DC=corp,DC=local': { 'objectCategory': 'computer', 'objectClass': 'computer', 'cn': 'SRV1', 'name': 'SRV1', 'operatingSystem': 'Windows Server 2022' },
                    'CN=PC2,DC=corp,DC=local': { 'objectCategory': 'computer', 'objectClass': 'computer', 'cn': 'PC2', 'name': 'PC2' },
                    'CN=PC3\\0ADEL:1,CN=Deleted Objects,DC=corp,DC=local': { 'objectCategory': 'computer', 'objectClass': 'computer', 'cn': 'PC3', 'name': 'PC3', 'sAMAccountName': 'PC3$',
                        'isDeleted': 'TRUE', 'operatingSystem': 'Windows 10 Pro', 'boardgentBiosAdmPwd': 'deleted-bios' },
                    'CN=Configuration,DC=corp,DC=local': { },
                    'CN=Schema,CN=Configuration,DC=corp,DC=local': { 'objectGUID': '11111111-2222-3333-4444-555555555555' },
                    'CN=Computer,CN=Schema,CN=Configuration,DC=corp,DC=local': { 'objectClass': [ 'top', 'classSchema' ], 'cn': 'Computer',
                        'lDAPDisplayName': 'computer', 'schemaIDGUID': 'bf967a86-0de6-11d0-a285-00aa003049e2', 'mayContain': [ 'operatingSystem' ] }
                }
            },
            'accounts': {
                'Administrator': { 'objectSID': 'S-1-5-21-1-2-3-500', 'password': 'old-admin' },
                'Guest': { 'objectSID': 'S-1-5-21-1-2-3-501', 'password': '' }
            }";

        protected string HostPath => Path.Combine(Folder, "host.json");

        /// <summary>
        /// Writes the stand-in machine (JSON, single quotes allowed) and points STUB_HOST at it.
        /// </summary>
        protected void Host(string json)
        {
            File.WriteAllText(HostPath, JObject.Parse(json, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error }).ToString());
            Environment.SetEnvironmentVariable("STUB_HOST", HostPath);
        }

        /// <summary>
        /// The stand-in machine as it is now.
        /// </summary>
        protected JObject ReadHost()
        {
            return JObject.Parse(File.ReadAllText(HostPath));
        }

        /// <summary>
        /// Changes the stand-in machine file in place.
        /// </summary>
        protected void EditHost(Action<JObject> change)
        {
            var host = ReadHost();
            change(host);
            File.WriteAllText(HostPath, host.ToString());
        }

        /// <summary>
        /// Takes the directory entry away for seven seconds, as a domain controller that has not
        /// yet replicated it would: a write finds nothing, and the retry 15 s later finds it back.
        /// </summary>
        protected Task AwayForAWhile(string dn)
        {
            var entry = ReadHost()["directory"]["entries"][dn];
            EditHost(host => ((JObject)host["directory"]["entries"]).Remove(dn));
            return Task.Run(() =>
            {
                Thread.Sleep(7000);
                EditHost(host => host["directory"]["entries"][dn] = entry);
            });
        }

        /// <summary>
        /// Sets a policy value as the domain would push it.
        /// </summary>
        protected static void Policy(string name, object value, string subKey = "")
        {
            Assert.True(RegKeys.SetBoardgentRegistrySetting(name, value, subKey));
        }

        /// <summary>
        /// Runs the action with the console captured and returns what it wrote.
        /// </summary>
        protected static string Console(Action action)
        {
            var previous = System.Console.Out;
            var writer = new StringWriter();
            System.Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                System.Console.SetOut(previous);
            }
            return writer.ToString();
        }
    }
}
