/*
 * Tests vendor detection, policy default passwords, the firmware password query, boot time,
 * password history from logs, group-policy decoding, command execution and machine identity. Each
 * test runs against a machine described in JSON. It first calls Machine, which rewrites the host
 * file through Host, and only then builds BiosUtils, RsopHelper calls, CommandExecutor or
 * BitlockerCommunication. The tests inherit TestHost's fresh folder and emptied policy keys, and
 * the assembly attribute keeps them from running in parallel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Tulpep.Boardgent.Utils.Helpers;
using Xunit;

namespace Tulpep.Boardgent.Utils.Tests
{
    /// <summary>
    /// The vendor, the policy password, the firmware password query, the start date, the password
    /// history in the logs, group-policy results, commands and machine identity.
    /// </summary>
    public class WmiTests : TestHost
    {
        /// <summary>
        /// A machine of that manufacturer, with more root\cimv2 classes and more namespaces.
        /// </summary>
        private void Machine(string manufacturer, string classes = "", string namespaces = "")
        {
            // The text is pasted in as it stands, so the manufacturer must hold no single quote.
            // classes must begin with a comma to add root\cimv2 classes, and namespaces must begin
            // with a comma to add sibling namespaces. Machine("LENOVO") yields { 'wmi': {
            // 'root\\cimv2': { 'Win32_ComputerSystem': [ { 'Manufacturer': 'LENOVO' } ] } } }.
            // Because Host rejects duplicate keys, classes cannot repeat Win32_ComputerSystem.
            Host(@"{ 'wmi': { 'root\\cimv2': { 'Win32_ComputerSystem': [ { 'Manufacturer': '" + manufacturer + "' } ]" + classes + " }" + namespaces + " } }");
        }

        [Fact]
        public void TheVendorIsDetectedAndSupportedOrNot()
        {
            Machine("Hewlett-Packard");
            var hp = new BiosUtils(Logging);
            Assert.Equal("Hewlett-Packard", hp.GetCurrentVendor());
            Assert.True(hp.VendorIsSupperted());

            Machine("Acme");
            var acme = new BiosUtils(Logging);
            Assert.Equal("Acme", acme.GetCurrentVendor());
            Assert.False(acme.VendorIsSupperted());
            // Assert.Throws matches the exact type, so an unsupported vendor must raise a plain
            // Exception here. The password check reports the problem in Output instead of
            // throwing.
            Assert.Throws<Exception>(() => acme.GetDefaultPasswordFromRegistry());
            Assert.Equal("IR:Vendor Error", acme.ValidateIfBIOSHasPassword().Output);
        }

        [Fact]
        public void TheDefaultPasswordIsTheVendorsOrTheGenericOne()
        {
            // Both values go under the \Bios subkey. "Dell Inc." picks the Dell value, while
            // LENOVO has no vendor value and falls back to PasswordByDefault.
            Policy("PasswordComputerBIOSDell", "dell-default", @"\Bios");
            Policy("PasswordByDefault", "generic-default", @"\Bios");

            Machine("Dell Inc.");
            Assert.Equal("dell-default", new BiosUtils(Logging).GetDefaultPasswordFromRegistry());
            Machine("LENOVO");
            Assert.Equal("generic-default", new BiosUtils(Logging).GetDefaultPasswordFromRegistry());
            // The Hp value is only added after the Lenovo check, and the manufacturer text "HP" is
            // expected to select it.
            Policy("PasswordComputerBIOSHp", "hp-default", @"\Bios");
            Machine("HP");
            Assert.Equal("hp-default", new BiosUtils(Logging).GetDefaultPasswordFromRegistry());
        }

        [Fact]
        public void TheFirmwarePasswordIsAskedOfPowerShell()
        {
            // SystemPwd's IsSet is always the opposite of AdminPwd's. For dell(true), AdminPwd is
            // true and SystemPwd is false.
            Func<bool, string> dell = isSet => @", 'root\\DCIM\\SYSMAN': { 'dcim_biospassword': [ { 'AttributeName': 'SystemPwd', 'IsSet': " + (!isSet).ToString().ToLower()
                + " }, { 'AttributeName': 'AdminPwd', 'IsSet': " + isSet.ToString().ToLower() + " } ] }";

            Machine("Dell Inc.", "", dell(true));
            var yes = new BiosUtils(Logging).ValidateIfBIOSHasPassword();
            Machine("Dell Inc.", "", dell(false));
            var no = new BiosUtils(Logging).ValidateIfBIOSHasPassword();
            // This runs while the machine is still dell(false), and passing true changes Output to
            // the single word "False".
            var real = new BiosUtils(Logging).ValidateIfBIOSHasPassword(true);
            // Leaving out the DCIM namespace on a Dell machine yields HasError and "IR:Error"
            // rather than an exception.
            Machine("Dell Inc.");
            var error = new BiosUtils(Logging).ValidateIfBIOSHasPassword();

            Assert.True(yes.HasPassword);
            Assert.Equal("True:True", yes.Output);
            Assert.False(no.HasPassword);
            Assert.False(no.HasError);
            Assert.Equal("False:False", no.Output);
            Assert.Equal("False", real.Output);
            Assert.True(error.HasError);
            Assert.Equal("IR:Error", error.Output);
        }

        [Fact]
        public void TheStartDateIsReadAndAFutureOneRefused()
        {
            // The non-primary row and its 2099 date are skipped. The primary row reads 2026-12-01
            // 08:30:00.5 at +060 minutes, which is 07:30:00.5 UTC, then converted to local time.
            Machine("LENOVO", @", 'Win32_OperatingSystem': [ { 'Primary': false, 'LastBootUpTime': '20991231000000.000000+000' },
                { 'Primary': true, 'LastBootUpTime': '20261201083000.500000+060' } ]");
            var start = new BiosUtils(Logging).GetSystemStartDate();

            Assert.True(start.Item1);
            Assert.Equal(new DateTime(2026, 12, 1, 7, 30, 0, 500, DateTimeKind.Utc).ToLocalTime(), start.Item2);

            // A primary boot time in the future makes Item1 false.
            Machine("LENOVO", @", 'Win32_OperatingSystem': [ { 'Primary': true, 'LastBootUpTime': '20991231000000.000000+000' } ]");
            Assert.False(new BiosUtils(Logging).GetSystemStartDate().Item1);
        }

        [Fact]
        public void PasswordHistoryComesFromSuccessfulChangesInTheLogs()
        {
            Machine("LENOVO");
            // agent.err.log is not an output log, so its d9 line never appears. Numbered logs come
            // oldest first (.2, .1), then agent.out.log. History is listed newest first as "prefix
            // | password". d2 is dropped because its result line says False. d3 counts through a
            // Fallback result with other lines in between, and d4 through the "Result change
            // password True" wording. The CRLF endings leave no trailing \r on P3 or P4.
            File.WriteAllText(Path.Combine(Folder, "agent.out.log"), "d5 BIOS Change password result True - ok\nd5 BIOS Password changed successfully P5\n");
            File.WriteAllText(Path.Combine(Folder, "agent.1.out.log"), "d3 Fallback BIOS Change password result True - ok\nd3 Backup password was saved in AD:\nd3 Computer name - PC1\nd3 BIOS Password changed successfully P3\r\nd4 BIOS Result change password True\r\nd4 BIOS Password changed successfully P4\r\n");
            File.WriteAllText(Path.Combine(Folder, "agent.2.out.log"), "d1 BIOS Change password result True - ok\nd1 BIOS Password changed successfully P1\nd2 BIOS Change password result False - denied\nd2 BIOS Password changed successfully P2\n");
            File.WriteAllText(Path.Combine(Folder, "agent.err.log"), "d9 BIOS Change password result True - ok\nd9 BIOS Password changed successfully P9\n");
            var utils = new BiosUtils(Logging);

            Assert.Equal(new[] { "agent.2.out.log", "agent.1.out.log", "agent.out.log" }, utils.GetOutputLogPathsOrdered(Folder).ConvertAll(Path.GetFileName));
            Assert.Equal(new[] { "d5 | P5", "d4 | P4", "d3 | P3", "d1 | P1" }, utils.GetBiosPasswordHistory(Folder));
            // A missing folder gives null paths but an empty history, not an exception.
            Assert.Null(utils.GetOutputLogPathsOrdered(Path.Combine(Folder, "missing")));
            Assert.Empty(utils.GetBiosPasswordHistory(Path.Combine(Folder, "missing")));
        }

        [Fact]
        public void GroupPolicyValuesAreDecodedByType()
        {
            // Renders bytes as a JSON number array. ValueType 4 with little-endian 1 gives "1",
            // type 1 UTF-16 gives "admin", and type 3 gives uppercase hyphenated hex, where 171
            // becomes AB.
            Func<byte[], string> bytes = b => "[" + string.Join(",", b) + "]";
            Machine("LENOVO", "", @", 'root\\RSOP\\computer': { 'RSOP_RegistryPolicySetting': [
                { 'Name': 'BitlockerEnabled', 'ValueType': 4, 'Value': " + bytes(BitConverter.GetBytes(1)) + @" },
                { 'Name': 'UserName', 'ValueType': 1, 'Value': " + bytes(Encoding.Unicode.GetBytes("admin")) + @" },
                { 'Name': 'Blob', 'ValueType': 3, 'Value': [ 1, 171 ] },
                { 'Name': '', 'ValueType': 1, 'Value': [ ] } ] }");

            Assert.Equal("1", RsopHelper.GetRSOPValue("BitlockerEnabled"));
            Assert.Equal("admin", RsopHelper.GetRSOPValue("UserName"));
            Assert.Equal("01-AB", RsopHelper.GetRSOPValue("Blob"));
            // The lookup matches names by case: "username" finds nothing and returns "".
            Assert.Equal("", RsopHelper.GetRSOPValue("username"));
            // The entry with an empty name is left out of the list.
            Assert.Equal(new List<string> { "GPO: BitlockerEnabled", "GPO: UserName", "GPO: Blob" }, RsopHelper.ListRSOP());
        }

        [Fact]
        public async Task CommandsGiveTheirOutputErrorsAndExitCode()
        {
            Machine("LENOVO");
            var executor = new CommandExecutor();

            // Output and error are trimmed of line endings, and the exit code is passed through
            // from exit 3.
            var shell = executor.ExecuteCommand("echo hello && echo oops 1>&2 && exit 3");
            // PowerShell answers from the same machine description, so it reads LENOVO.
            var powershell = executor.ExecutePowershellCommand(@"(gwmi -Class Win32_ComputerSystem -Namespace root\cimv2).Manufacturer");

            Assert.Equal("hello", shell.StdOutput);
            Assert.Equal("oops", shell.StdError);
            Assert.Equal(3, shell.ExitCode);
            Assert.Equal("LENOVO", powershell.StdOutput);
            Assert.Equal(0, powershell.ExitCode);

            // More output than a pipe holds, on both streams, does not hang the command.
            var large = Task.Run(() => executor.ExecuteCommand("yes e 2>/dev/null | head -c 100000 1>&2; yes o 2>/dev/null | head -c 100000"));
            // If the command blocked on a full pipe, the 30-second delay would finish first and
            // the assertion would fail.
            Assert.Same(large, await Task.WhenAny(large, Task.Delay(30000)));
            // head emits 100000 bytes of "e\n" pairs, so the stream ends in a newline that
            // trimming removes, giving 99999.
            Assert.Equal(99999, (await large).StdError.Length);
            Assert.Equal(99999, (await large).StdOutput.Length);
        }

        [Fact]
        public void TheMachineIsIdentified()
        {
            // Adapter 0 has a null MAC and adapter 2 has none, so only adapter 1 counts; its
            // colons are stripped to give 001A2B3C4D5E.
            Machine("LENOVO", @", 'Win32_NetworkAdapterConfiguration': [ { 'Index': 0, 'MacAddress': null },
                { 'Index': 1, 'MacAddress': '00:1A:2B:3C:4D:5E' }, { 'Index': 2 } ]");
            var bitlocker = new BitlockerCommunication(Logging, new ActiveDirectoryUtils(Logging));

            Assert.Equal("001A2B3C4D5E", bitlocker.GetMACAddressWMI());
            // This lookup reads the real network adapters, so only the shape is checked: twelve
            // uppercase hex digits or empty.
            Assert.Matches("^([0-9A-F]{12})?$", bitlocker.GetMACAddressNet());
            Assert.Equal(Dns.GetHostName(), bitlocker.GetHostname());
        }
    }
}
