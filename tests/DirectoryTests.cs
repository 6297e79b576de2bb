using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tulpep.Boardgent.Utils.Tests
{
    /// <summary>
    /// Reading and writing computer records, the client list, the schema extensions, the rights of
    /// an OU and secure LDAP, over the stand-in directory.
    /// </summary>
    public class DirectoryTests : TestHost
    {
        /// <summary>
        /// The schema naming context of corp.local, which GetSchemaName is expected to return at
        /// 652.
        /// </summary>
        private const string Schema = "CN=Schema,CN=Configuration,DC=corp,DC=local";
        private readonly ActiveDirectoryUtils _ad;

        public DirectoryTests()
        {
            Host("{" + Domain + "}");
            _ad = new ActiveDirectoryUtils(Logging);
            // The attribute names are static and shared. xUnit builds a new instance per test, so
            // every test starts from these values even after one changes OUName.
            ActiveDirectoryUtils.AttributeSettings = "boardgentSettings";
            ActiveDirectoryUtils.AttributeBiosPwd = "boardgentBiosAdmPwd";
            ActiveDirectoryUtils.AttributeBiosExp = "boardgentBiosAdmPwdExpirationTime";
            ActiveDirectoryUtils.AttributeWindowsPwd = "boardgentWindowsAdmPwd";
            ActiveDirectoryUtils.AttributeWindowsExp = "boardgentWindowsAdmPwdExpirationTime";
            ActiveDirectoryUtils.OUName = "Workstations";
        }

        private JObject Entry(string dn)
        {
            return (JObject)ReadHost()["directory"]["entries"][dn];
        }

        private List<string> MayContain()
        {
            // The mayContain list of the computer class, in stored order, so the tests also check
            // where names are appended.
            return Entry("CN=Computer," + Schema)["mayContain"].Values<string>().ToList();
        }

        [Fact]
        public void ComputerRecordsAreReadLiveOrDeleted()
        {
            // GetUserAndComputerInfo returns the user record as Item1 and the computer record as
            // Item2. PC1 has a Windows admin password but no BIOS password.
            var both = _ad.GetUserAndComputerInfo("PC1");

            Assert.Equal("PC1", _ad.GetComputerInfo("PC1").ComputerName);
            Assert.Equal("old-admin", _ad.GetUserInfo("PC1").Password);
            Assert.Equal("1000", _ad.GetUserInfo("PC1").PasswordExpires);
            Assert.Equal("old-admin", both.Item1.Password);
            Assert.Equal("PC1", both.Item2.ComputerName);
            Assert.Null(both.Item2.Password);
            // PC3 is found only when deleted objects are searched. PC9 does not exist, and a
            // wildcard name gives null.
            Assert.Null(_ad.GetComputerInfo("PC3"));
            Assert.Equal("deleted-bios", _ad.GetComputerInfo("PC3", true).Password);
            Assert.Null(_ad.GetComputerInfo("PC9"));
            Assert.Null(_ad.GetUserAndComputerInfo("PC*"));
            // The lookup finds PC1 from the lower-case name "pc1".
            Assert.Equal("LDAP://" + Pc1, _ad.GetRootLdapConnection(Enums.SearchType.Computer, "pc1").Path);
        }

        [Fact]
        public void AnEntryWithTwoNamesReadsAsAnAllNullRecord()
        {
            EditHost(host =>
            {
                // With two cn values, the record comes back with every field null, not as null
                // itself.
                host["directory"]["entries"][Pc1]["cn"] = new JArray("PC1", "PC1-old");
            });

            var computer = _ad.GetComputerInfo("PC1");
            var both = _ad.GetUserAndComputerInfo("PC1");

            Assert.Null(computer.ComputerName);
            Assert.Null(_ad.GetUserInfo("PC1").Password);
            Assert.Null(both.Item1.ComputerName);
            Assert.Null(both.Item2.Settings);
        }

        [Fact]
        public void EachWriteReadsBack()
        {
            // Each setter returns the record read back after its write. Expirations are stored as
            // given, so "2000" reads back as "2000".
            Assert.Equal("{\"LastResult\":\"true\"}", _ad.SetSettings("PC1", "{\"LastResult\":\"true\"}").Settings);
            Assert.Equal("2000", _ad.SetExpirationDate("PC1", 2000).PasswordExpires);
            Assert.Equal("3000", _ad.SetUserExpirationDate("PC1", 3000).PasswordExpires);
            // SetPassword takes the expiration as "yyyy-MM-dd HH:mm:ss" and stores Unix seconds,
            // which UnixtoString turns back into the same text.
            var computer = _ad.SetPassword(new Computer { ComputerName = "PC1", Password = "bios-1", PasswordExpires = "2027-01-02 03:04:05", Settings = "{}" });
            Assert.Equal("bios-1", computer.Password);
            Assert.Equal("2027-01-02 03:04:05", DateTimeHelper.UnixtoString(double.Parse(computer.PasswordExpires)));
            var user = _ad.SetPassword(new User { ComputerName = "PC1", Password = "admin-1", PasswordExpires = "2027-02-03 04:05:06" });
            Assert.Equal("admin-1", user.Password);
            Assert.Equal("2027-02-03 04:05:06", DateTimeHelper.UnixtoString(double.Parse(user.PasswordExpires)));
            Assert.Equal("bios-2", _ad.SetBiosPassword(new Computer { ComputerName = "PC1", Password = "bios-2" }).Password);

            // The BitLocker GUID and password are stored as single values. The history list is
            // stored as one JSON array string.
            _ad.SetBiclockerPassword(new Computer { ComputerName = "PC1", BitlockerGuid = "{guid}", BitlockerPassword = "111111-222222" });
            _ad.SetBiosPasswordHistory("PC1", "boardgentBiosPwdHistory", new List<string> { "a", "b" });

            var entry = Entry(Pc1);
            Assert.Equal("{guid}", (string)entry["msFVE-RecoveryGuid"][0]);
            Assert.Equal("111111-222222", (string)entry["msFVE-RecoveryPassword"][0]);
            Assert.Equal("[\"a\",\"b\"]", (string)entry["boardgentBiosPwdHistory"][0]);
            Assert.Equal("{guid}", _ad.GetUserAndComputerInfo("PC1").Item2.BitlockerGuid);
            Assert.Equal("111111-222222", _ad.GetUserAndComputerInfo("PC1").Item2.BitlockerPassword);
            // A computer that does not exist gives null from the setters.
            Assert.Null(_ad.SetSettings("PC9", "{}"));
            Assert.Null(_ad.SetPassword(new User { ComputerName = "PC9", PasswordExpires = "1" }));
        }

        [Fact]
        public void PasswordHistoryNeedsAnAttribute()
        {
            // With no attribute passed and none in policy, the call prints a message and returns
            // null.
            Assert.Contains("No attribute configured", Console(() => Assert.Null(_ad.SetBiosPasswordHistory("PC1", null, new List<string> { "a" }))));

            Policy(Constants.AttributeBiosPasswordHistoryRegname, "boardgentBiosPwdHistory");

            // Once the policy names an attribute, both a null and an empty argument fall back to
            // it.
            Assert.NotNull(_ad.SetBiosPasswordHistory("PC1", null, new List<string> { "a" }));
            Assert.Equal("[\"a\"]", (string)Entry(Pc1)["boardgentBiosPwdHistory"][0]);
            Assert.NotNull(_ad.SetBiosPasswordHistory("PC1", "", new List<string> { "b" }));
            Assert.Equal("[\"b\"]", (string)Entry(Pc1)["boardgentBiosPwdHistory"][0]);
        }

        [Fact]
        public void ClientComputersLeaveOutServersAndComputersWithoutASystem()
        {
            var clients = _ad.GetAllClientComputers();

            // Only PC1 remains after servers and computers without an operating system are left
            // out.
            Assert.Equal(new[] { "PC1" }, clients.Select(c => c.Properties["name"][0].ToString()));
        }

        [Fact]
        public void SchemaExtensionsAddTheAttributesOnceToTheComputerClass()
        {
            using (var conn = _ad.GetLdapConnection())
            {
                Assert.Equal(Schema, _ad.GetSchemaName(conn));
            }

            // Together the three calls add five attributes after the existing operatingSystem.
            // Each gets an attributeSchema entry with a schemaIDGUID of its own.
            _ad.ProcessRecordAddSettings(7);
            _ad.ProcessRecordAddBios(7);
            _ad.ProcessRecordAddWindows(7);

            var names = new[] { "boardgentSettings", "boardgentBiosAdmPwdExpirationTime", "boardgentBiosAdmPwd", "boardgentWindowsAdmPwd", "boardgentWindowsAdmPwdExpirationTime" };
            Assert.Equal(new[] { "operatingSystem" }.Concat(names), MayContain());
            var settings = Entry($"cn=boardgentSettings,{Schema}");
            Assert.Equal("1.2.840.113564.1.8000.2554.40977.7440.4138.19708.36956.4391148.7.6.3", (string)settings["attributeId"][0]);
            Assert.Equal("attributeSchema", (string)settings["objectClass"][0]);
            Assert.Equal(5, names.Select(n => (string)Entry($"cn={n},{Schema}")["schemaIDGUID"][0]).Distinct().Count());

            // A second run leaves mayContain unchanged, so no name is added twice.
            _ad.ProcessRecordAddSettings(7);
            _ad.ProcessRecordAddBios(7);
            _ad.ProcessRecordAddWindows(7);

            Assert.Equal(new[] { "operatingSystem" }.Concat(names), MayContain());
        }

        [Fact]
        public void SchemaExtensionFinishesAPartlyAddedPair()
        {
            // After a full run, the password attribute's schema entry and its mayContain name are
            // removed. The rerun adds only that missing one, at the end.
            _ad.ProcessRecordAddBios(7);
            EditHost(host =>
            {
                ((JObject)host["directory"]["entries"]).Remove($"cn=boardgentBiosAdmPwd,{Schema}");
                host["directory"]["entries"]["CN=Computer," + Schema]["mayContain"] = new JArray("operatingSystem", "boardgentBiosAdmPwdExpirationTime");
            });

            _ad.ProcessRecordAddBios(7);

            Assert.Equal(new[] { "operatingSystem", "boardgentBiosAdmPwdExpirationTime", "boardgentBiosAdmPwd" }, MayContain());
        }

        [Fact]
        public void ComputersOfAnOuGetRightsOnTheirOwnAttributes()
        {
            _ad.ProcessRecordAddSettings(7);
            _ad.ProcessRecordAddBios(7);
            _ad.ProcessRecordAddWindows(7);

            // Adds one rule per attribute on the OU named by OUName. S-1-5-10 is SELF, and
            // bf967a86-0de6-11d0-a285-00aa003049e2 is the computer class, so each computer may
            // read and write its own values.
            _ad.ProcessRecordSelf();

            var rules = ((JArray)ReadHost()["directory"]["security"]["OU=Workstations,DC=corp,DC=local"]).ToList();
            var guids = new[] { "boardgentBiosAdmPwdExpirationTime", "boardgentBiosAdmPwd", "boardgentSettings", "boardgentWindowsAdmPwd", "boardgentWindowsAdmPwdExpirationTime" }
                .Select(n => (string)Entry($"cn={n},{Schema}")["schemaIDGUID"][0]);
            Assert.Equal(guids, rules.Select(r => (string)r["objectType"]));
            Assert.All(rules, r =>
            {
                Assert.Equal("S-1-5-10", (string)r["identity"]);
                Assert.Equal("ReadProperty, WriteProperty", (string)r["rights"]);
                Assert.Equal("Allow", (string)r["type"]);
                Assert.Equal("All", (string)r["inheritance"]);
                Assert.Equal("bf967a86-0de6-11d0-a285-00aa003049e2", (string)r["inheritedObjectType"]);
            });
        }

        [Fact]
        public void RightsForAnUnknownOuAreRefused()
        {
            // An OU that is not in the directory makes ProcessRecordSelf throw a plain Exception.
            ActiveDirectoryUtils.OUName = "Servers";

            Assert.Equal("OU invalida, no encontrada", Assert.Throws<Exception>(() => _ad.ProcessRecordSelf()).Message);
        }

        [Fact]
        public void SecureLdapIsToldBothWays()
        {
            Assert.True(_ad.HasLdaps());

            EditHost(host =>
            {
                // HasLdaps follows the host's secureLdap flag.
                host["directory"]["secureLdap"] = false;
            });

            Assert.False(_ad.HasLdaps());
        }
    }
}
