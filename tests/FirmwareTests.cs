/*
 * Drives the firmware password checks, password rotation and boot-order enforcement against a host
 * document, then asserts on the firmware, directory and registry state they leave behind. Each
 * test calls Machine first to build the host and a fresh BiosCommunication. It then calls Escrow
 * to put a password, expiry and settings on the computer's directory entry, and sometimes Policy
 * to set registry values. Settings and FirmwareState re-read the host on every access, so each
 * assertion sees the state after the last call. The parameterised helpers share one scenario
 * across the three firmware formats: colon-separated settings, keyboard-coded settings and WMI
 * boot lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tulpep.Boardgent.Utils.Tests
{
    /// <summary>
    /// Validating, rotating and escrowing the firmware password and enforcing the boot order, on
    /// the stand-in firmware of each vendor.
    /// </summary>
    public class FirmwareTests : TestHost
    {
        /// <summary>
        /// Firmware whose boot orders are colon-separated device lists. With policy NVMe0, USB, the
        /// primary sequence becomes "NVMe0:USB HDD;[Excluded from boot order:PXE BOOT]", which
        /// shows that a policy entry matches the device name it begins (USB to USB HDD) and that
        /// unmatched devices are listed after the semicolon.
        /// </summary>
        private const string Lenovo = @"{ 'password': 'Pw0k12', 'settings': { 'Primary Boot Sequence': 'USB HDD:NVMe0:PXE BOOT',
            'Automatic Boot Sequence': 'NVMe0:USB HDD', 'Password Count Exceeded Error': 'Enabled' } }";
        /// <summary>
        /// Firmware whose password is held in keyboard codes, as the 'encoding' field marks; the
        /// rotation test compares it with TextHelper.StringToKBD of the new password. Its boot
        /// orders are comma-separated.
        /// </summary>
        private const string Hp = @"{ 'password': '99110B250203', 'encoding': 'kbd', 'settings': { 'EFI Boot Order': 'Hard Drive,USB,Network',
            'Legacy Boot Order': 'USB,Hard Drive', 'Fast Boot': 'Enable' } }";
        /// <summary>
        /// Firmware with no settings of its own; its boot lists come from the DellBoot namespace
        /// passed to Machine.
        /// </summary>
        private const string Dell = @"{ 'password': 'Pw0k12', 'settings': { } }";
        /// <summary>
        /// Starts with a comma because Machine appends it inside the 'wmi' object as an extra
        /// namespace. It holds five boot sources and three boot lists: sources :1 to :3 are
        /// sequenced in BootList:0, sources :4 and :5 in BootList:2, and BootList:1 has no
        /// components, which is why SecondBootOrderSetting ends up empty.
        /// </summary>
        private const string DellBoot = @", 'root\\DCIM\\SYSMAN': {
            'DCIM_BootSourceSetting': [ { 'InstanceID': 'DCIM:BootSourceSetting:IPL:BootListType-0:1', 'ElementName': 'Internal HDD' },
                { 'InstanceID': 'DCIM:BootSourceSetting:IPL:BootListType-0:2', 'ElementName': 'USB Storage' },
                { 'InstanceID': 'DCIM:BootSourceSetting:IPL:BootListType-0:3', 'ElementName': 'Onboard NIC' },
                { 'InstanceID': 'DCIM:BootSourceSetting:UEFI:BootListType-2:4', 'ElementName': 'Windows Boot Manager' },
                { 'InstanceID': 'DCIM:BootSourceSetting:UEFI:BootListType-2:5', 'ElementName': 'UEFI PXE' } ],
            'DCIM_OrderedComponent': [ " + "{ 'PartComponent': 'DCIM_BootSourceSetting.InstanceID=\"DCIM:BootSourceSetting:IPL:BootListType-0:1\"', 'AssignedSequence': 1, 'GroupComponent': 'DCIM:BootConfigSetting:BootList:0' }, "
            + "{ 'PartComponent': 'DCIM_BootSourceSetting.InstanceID=\"DCIM:BootSourceSetting:IPL:BootListType-0:2\"', 'AssignedSequence': 2, 'GroupComponent': 'DCIM:BootConfigSetting:BootList:0' }, "
            + "{ 'PartComponent': 'DCIM_BootSourceSetting.InstanceID=\"DCIM:BootSourceSetting:IPL:BootListType-0:3\"', 'AssignedSequence': 3, 'GroupComponent': 'DCIM:BootConfigSetting:BootList:0' }, "
            + "{ 'PartComponent': 'DCIM_BootSourceSetting.InstanceID=\"DCIM:BootSourceSetting:UEFI:BootListType-2:4\"', 'AssignedSequence': 1, 'GroupComponent': 'DCIM:BootConfigSetting:BootList:2' }, "
            + "{ 'PartComponent': 'DCIM_BootSourceSetting.InstanceID=\"DCIM:BootSourceSetting:UEFI:BootListType-2:5\"', 'AssignedSequence': 2, 'GroupComponent': 'DCIM:BootConfigSetting:BootList:2' } ]," + @"
            'DCIM_BootConfigSetting': [ { 'InstanceID': 'DCIM:BootConfigSetting:BootList:0' }, { 'InstanceID': 'DCIM:BootConfigSetting:BootList:1' },
                { 'InstanceID': 'DCIM:BootConfigSetting:BootList:2' } ] }";

        /// <summary>
        /// Directory access shared by the tests and passed to every BiosCommunication that Machine
        /// builds.
        /// </summary>
        private readonly ActiveDirectoryUtils _ad;
        /// <summary>
        /// Rebuilt by each Machine call, so it always reads the host that call wrote.
        /// </summary>
        private BiosCommunication _bios;

        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts with both the firmware
        /// password and firmware management policies switched on.
        /// </summary>
        public FirmwareTests()
        {
            _ad = new ActiveDirectoryUtils(Logging);
            Policy("BiosAdmPwdEnabled", 1);
            Policy("ManageBiosAndUEFI", 1, @"\Bios");
        }

        /// <summary>
        /// A machine of that manufacturer and firmware, started an hour ago, in the domain.
        /// </summary>
        private void Machine(string manufacturer, string firmware, string namespaces = "")
        {
            // Builds a WMI datetime (yyyyMMddHHmmss.ffffff plus a minute offset) one hour in the
            // past. Results stamped after this time count as belonging to the current boot, and
            // stamps from days ago count as earlier boots.
            var boot = DateTime.UtcNow.AddHours(-1).ToString("yyyyMMddHHmmss") + ".000000+000";
            // Any extra namespaces are spliced in after root\cimv2, inside the 'wmi' object, and
            // the firmware JSON is placed under 'firmware'.
            Host("{" + Domain + @", 'wmi': { 'root\\cimv2': { 'Win32_ComputerSystem': [ { 'Manufacturer': '" + manufacturer + @"' } ],
                'Win32_OperatingSystem': [ { 'Primary': true, 'LastBootUpTime': '" + boot + "' } ] }" + namespaces + " }, 'firmware': " + firmware + " }");
            _bios = new BiosCommunication(Logging, _ad, new BiosUtils(Logging));
        }

        /// <summary>
        /// Puts the firmware password, its expiry and the settings in the computer's directory record.
        /// </summary>
        private void Escrow(string password, int expires, ComputerBiosSettings settings)
        {
            // Expires is Unix seconds; the tests pass 1000, which is long past, to force an
            // expired password, or ExpiresIn(days) for a future one.
            EditHost(host =>
            {
                var pc = host["directory"]["entries"][Pc1];
                pc["boardgentBiosAdmPwd"] = password;
                pc["boardgentBiosAdmPwdExpirationTime"] = expires;
                // Settings are stored as a JSON string, the same form that the Settings property
                // deserialises.
                pc["boardgentSettings"] = JsonConvert.SerializeObject(settings);
            });
        }

        private JObject FirmwareState => (JObject)ReadHost()["firmware"];

        private ComputerBiosSettings Settings => JsonConvert.DeserializeObject<ComputerBiosSettings>(_ad.GetComputerInfo("PC1").Settings);

        /// <summary>
        /// Console returns the captured output, so the validation result is passed out through the
        /// closure instead.
        /// </summary>
        private Entities.BiosPasswordValidation Check()
        {
            Entities.BiosPasswordValidation result = null;
            Console(() => result = _bios.CheckPasswordIsValid(_ad.GetComputerInfo("PC1")));
            return result;
        }

        /// <summary>
        /// Round-trips through Constants.FormatDatetime so the value has the same precision that
        /// the code under test parses.
        /// </summary>
        private static int ExpiresIn(int days)
        {
            return (int)DateTimeHelper.StringtoUnix(DateTime.Now.AddDays(days).ToString(Constants.FormatDatetime));
        }

        [Fact]
        public void AnEscrowedPasswordIsValidatedOncePerBoot()
        {
            Machine("LENOVO", Lenovo);
            Escrow("Pw0k12", ExpiresIn(5), new ComputerBiosSettings());

            var first = Check();

            Assert.True(first.IsValid);
            Assert.True(first.HasPasswordInBios);
            Assert.False(first.IsDefaultPassword);
            Assert.Equal("Protected:True", Settings.PasswordValidation);
            Assert.Equal("True:2", Settings.PasswordInBIOS);
            // After a successful check no local failure result is left in the registry.
            Assert.Null(RegKeys.GetBoardgentRegistrySetting("LastValidationResultLocal", @"\Bios"));
            Assert.Equal("Disabled", (string)FirmwareState["settings"]["Password Count Exceeded Error"]);

            // Changes the firmware password after a successful check; the next assertion shows
            // that a second check in the same boot still reports valid, so the firmware is not
            // queried again.
            EditHost(host =>
            {
                host["firmware"]["password"] = "Other1";
            });

            Assert.True(Check().IsValid);
        }

        [Fact]
        public void ValidationIsOffByPolicyAndAFirmwareWithoutPasswordIsReported()
        {
            // An empty password makes the firmware report that no password is set.
            Machine("LENOVO", Lenovo.Replace("'Pw0k12'", "''"));
            Escrow("Pw0k12", ExpiresIn(5), new ComputerBiosSettings());
            Policy("BiosAdmPwdEnabled", 0);
            Policy("ManageBiosAndUEFI", 0, @"\Bios");
            // With both policies off, the check must leave the whole host unchanged, which is
            // compared as serialised text.
            var before = ReadHost().ToString();

            Assert.False(Check().HasPasswordInBios);
            Assert.Equal(before, ReadHost().ToString());

            // Only the password policy is switched back on; firmware management stays off.
            Policy("BiosAdmPwdEnabled", 1);
            var result = Check();

            Assert.False(result.HasPasswordInBios);
            Assert.False(result.IsValid);
            Assert.Equal("False:0", Settings.PasswordInBIOS);
        }

        [Fact]
        public void LenovoTakesTheBackupAfterARestartAndLocksWithoutOne()
        {
            Machine("LENOVO", Lenovo);
            // The escrowed password is wrong but LastPassword holds the real one. The first
            // failure asks for a restart instead of locking the firmware.
            Escrow("Wrong1", ExpiresIn(5), new ComputerBiosSettings { LastPassword = "Pw0k12" });

            Assert.False(Check().IsValid);
            Assert.True(Settings.RestartRequired);
            Assert.False(Settings.BiosLocked);

            // Clearing the local validation stamp lets a second check run in the same boot;
            // without it the check would not be repeated in this boot.
            Policy("LastValidationTimeStampLocal", "", @"\Bios");
            // No backup password this time, so the failure locks the firmware and records Access
            // Denied both in the directory and in the local registry.
            Escrow("Wrong1", ExpiresIn(5), new ComputerBiosSettings());

            Assert.False(Check().IsValid);
            Assert.True(Settings.BiosLocked);
            Assert.Equal("Protected:Access Denied", Settings.PasswordValidation);
            Assert.Equal("Protected:Access Denied", RegKeys.GetBoardgentRegistrySetting("LastValidationResultLocal", @"\Bios"));
            // Once locked, later checks only report that management is paused.
            Assert.Contains("BIOS management paused", Console(() => _bios.CheckPasswordIsValid(_ad.GetComputerInfo("PC1"))));
        }

        [Fact]
        public void HpTakesAWorkingBackupIntoTheDirectory()
        {
            Machine("HP", Hp);
            // Here the backup password is accepted and is copied into the directory as the current
            // password, unlike the first firmware format, which asks for a restart.
            Escrow("Wrong1", ExpiresIn(5), new ComputerBiosSettings { LastPassword = "Pw0k12" });

            var result = Check();

            Assert.True(result.IsValid);
            Assert.Equal("Pw0k12", result.AdPassword);
            Assert.Equal("Pw0k12", _ad.GetComputerInfo("PC1").Password);
            Assert.Equal("Protected:True", Settings.PasswordValidation);
            Assert.Equal("True:1", Settings.PasswordInBIOS);
        }

        [Fact]
        public void DellRefusesAWrongTokenAndTakesTheRightOne()
        {
            Machine("Dell Inc.", Dell);
            Escrow("Wrong1", ExpiresIn(5), new ComputerBiosSettings());

            Assert.False(Check().IsValid);
            // A wrong password is rejected and its result is stored as quoted.
            Assert.Equal("Protected:2\\1", Settings.PasswordValidation);

            // Clears the stamp so the corrected escrow is checked again in the same boot.
            Policy("LastValidationTimeStampLocal", "", @"\Bios");
            Escrow("Pw0k12", ExpiresIn(5), new ComputerBiosSettings());

            Assert.True(Check().IsValid);
            Assert.Equal("True:True", Settings.PasswordInBIOS);
        }

        /// <summary>
        /// Rotates an expired password on that firmware and checks the firmware, the directory,
        /// the settings and the local stamp agree.
        /// </summary>
        private void RotatesAnExpiredPassword(string manufacturer, string firmware, Func<string, string> inFirmware)
        {
            // Expiry 1000 makes the password expired, and the last result from 20 days ago
            // predates the boot an hour ago. The local stamp is written equal to
            // LastResultTimeStamp so the directory and local records agree.
            Machine(manufacturer, firmware);
            Escrow("Pw0k12", 1000, new ComputerBiosSettings { LastResultTimeStamp = DateTime.Now.AddDays(-20), LastSuccessResultTimeStamp = DateTime.Now.AddDays(-20) });
            Policy("PasswordLastResultTimeStampLocal", DateTime.Now.AddDays(-20).ToString(Constants.FormatDatetime), @"\Bios");

            Console(() => _bios.ModifyBiosPassword(_ad.GetComputerInfo("PC1"), "Pw0k12"));

            var computer = _ad.GetComputerInfo("PC1");
            // The new password is 10 alphanumeric characters, and its expiry falls inside the
            // minute ending 15 days from now.
            Assert.Matches("^[A-Za-z0-9]{10}$", computer.Password);
            // inFirmware maps the new password to the form the firmware stores: unchanged, or
            // keyboard codes.
            Assert.Equal(inFirmware(computer.Password), (string)FirmwareState["password"]);
            Assert.InRange(DateTimeHelper.StringtoDateTime(DateTimeHelper.UnixtoString(double.Parse(computer.PasswordExpires))), DateTime.Now.AddDays(15).AddMinutes(-1), DateTime.Now.AddDays(15));
            // The replaced password is kept as LastPassword, so it can be used as a backup later.
            Assert.Equal("Pw0k12", Settings.LastPassword);
            Assert.Equal("true", Settings.LastResult);
            // The local stamp is written with the same value as the directory's
            // LastResultTimeStamp.
            Assert.Equal(Settings.LastResultTimeStamp.ToString(Constants.FormatDatetime), RegKeys.GetBoardgentRegistrySetting("PasswordLastResultTimeStampLocal", @"\Bios"));
        }

        [Fact]
        public void LenovoRotatesAnExpiredPassword()
        {
            RotatesAnExpiredPassword("LENOVO", Lenovo, p => p);
        }

        [Fact]
        public void HpRotatesAnExpiredPasswordInKeyboardCodes()
        {
            RotatesAnExpiredPassword("HP", Hp, TextHelper.StringToKBD);
        }

        [Fact]
        public void DellRotatesAnExpiredPassword()
        {
            RotatesAnExpiredPassword("Dell Inc.", Dell, p => p);
        }

        [Fact]
        public void APasswordNotExpiredOrNotRestartedSinceStays()
        {
            Machine("Dell Inc.", Dell);
            // First case: expiry is five days ahead, so no rotation happens.
            Escrow("Pw0k12", ExpiresIn(5), new ComputerBiosSettings { LastSuccessResultTimeStamp = DateTime.Now.AddDays(-1) });
            var before = ReadHost().ToString();

            Assert.Contains("BIOS Password not expired", Console(() => _bios.ModifyBiosPassword(_ad.GetComputerInfo("PC1"), "Pw0k12")));
            // Second case: the password is expired, but the last result was one minute ago, after
            // the boot an hour ago. Because no restart has happened since then, rotation is still
            // refused.
            Escrow("Pw0k12", 1000, new ComputerBiosSettings { LastResultTimeStamp = DateTime.Now.AddMinutes(-1) });
            Policy("PasswordLastResultTimeStampLocal", DateTime.Now.AddMinutes(-1).ToString(Constants.FormatDatetime), @"\Bios");
            Assert.Contains("BIOS Password not expired", Console(() => _bios.ModifyBiosPassword(_ad.GetComputerInfo("PC1"), "Pw0k12")));

            Assert.Equal("Pw0k12", (string)FirmwareState["password"]);
            Assert.Equal("Pw0k12", _ad.GetComputerInfo("PC1").Password);
            // The directory expiry stays at the raw value 1000, which shows nothing was rewritten.
            Assert.Equal("1000", _ad.GetComputerInfo("PC1").PasswordExpires);
        }

        [Fact]
        public void ARotationTheFirmwareRefusesIsRolledBackInTheDirectory()
        {
            Machine("Dell Inc.", Dell);
            // The escrowed password does not match the firmware, so the firmware refuses the
            // change.
            Escrow("Wrong1", 1000, new ComputerBiosSettings { LastSuccessResultTimeStamp = DateTime.Now.AddDays(-30) });

            Console(() => _bios.ModifyBiosPassword(_ad.GetComputerInfo("PC1"), "Wrong1"));

            var computer = _ad.GetComputerInfo("PC1");
            Assert.Equal("Pw0k12", (string)FirmwareState["password"]);
            Assert.Equal("Wrong1", computer.Password);
            // The rollback sets the expiry to the current time, so the password stays due for the
            // next run, while the directory keeps the escrowed password and the firmware keeps its
            // own.
            Assert.InRange(DateTimeHelper.StringtoDateTime(DateTimeHelper.UnixtoString(double.Parse(computer.PasswordExpires))), DateTime.Now.AddMinutes(-1), DateTime.Now);
            Assert.Equal("2", Settings.LastResult);
            Assert.False(Settings.BiosLocked);
            // LastSuccessResultTimeStamp keeps its value from 30 days ago, because only a success
            // moves it.
            Assert.Equal(DateTime.Now.AddDays(-30).Date, Settings.LastSuccessResultTimeStamp.Date);
            Assert.Equal(Settings.LastResultTimeStamp.ToString(Constants.FormatDatetime), RegKeys.GetBoardgentRegistrySetting("PasswordLastResultTimeStampLocal", @"\Bios"));
        }
    
        /// <summary>
        /// Applies the policy order on that firmware; a second run in the same boot leaves it.
        /// </summary>
        private void EnforcesTheBootOrder(string manufacturer, string firmware, string policy, string[] order, string namespaces = "")
        {
            Machine(manufacturer, firmware, namespaces);
            // The last password result is two days old, before the current boot, and the
            // boot-order stamp is cleared so the first run applies the order.
            Escrow("Pw0k12", ExpiresIn(5), new ComputerBiosSettings { LastResultTimeStamp = DateTime.Now.AddDays(-2) });
            Policy("PasswordLastResultTimeStampLocal", DateTime.Now.AddDays(-2).ToString(Constants.FormatDatetime), @"\Bios");
            Policy("OrderLastResultTimeStampLocal", "", @"\Bios");
            // The boot-order policy is a multi-string value, so it is written straight to the
            // policy key rather than through Policy.
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\Tulpep\Boardgent\Bios"))
            {
                key.SetValue(policy, order, RegistryValueKind.MultiString);
            }

            Console(() => _bios.ModifyBiosBootOrder(_ad.GetComputerInfo("PC1"), "Pw0k12"));
            // A snapshot after the first run; the second run must leave the host exactly as it is.
            var after = ReadHost().ToString();
            Console(() => _bios.ModifyBiosBootOrder(_ad.GetComputerInfo("PC1"), "Pw0k12"));

            Assert.Equal(after, ReadHost().ToString());
            Assert.Equal(manufacturer, Settings.Vendor);
            // Equal stamps show that the last boot-order run succeeded.
            Assert.Equal(Settings.BootOrderLastResultTimeStamp, Settings.BootOrderLastSuccessResultTimeStamp);
            Assert.Equal(Settings.BootOrderLastResultTimeStamp.ToString(Constants.FormatDatetime), RegKeys.GetBoardgentRegistrySetting("OrderLastResultTimeStampLocal", @"\Bios"));
        }

        [Fact]
        public async Task LenovoKeepsThePolicyOrderAndListsTheRestAsExcluded()
        {
            EnforcesTheBootOrder("LENOVO", Lenovo, "BootOrderLenovo1", new[] { "NVMe0", "USB" });

            Assert.Equal("NVMe0:USB HDD;[Excluded from boot order:PXE BOOT]", (string)FirmwareState["settings"]["Primary Boot Sequence"]);
            Assert.Equal("NVMe0:USB HDD", (string)FirmwareState["settings"]["Automatic Boot Sequence"]);
            Assert.Equal("NVMe0:USB HDD;[Excluded from boot order:PXE BOOT]", Settings.FirstBootOrderSetting);
            Assert.Equal("NVMe0:USB HDD", Settings.SecondBootOrderSetting);
            // GetBootOrders lists the primary sequence in its new order, with the excluded device
            // last.
            Assert.Equal(new[] { "NVMe0", "USB HDD", "PXE BOOT" }, _bios.GetBootOrders()[0]);

            // The same policy applied where the primary setting is named "Boot Order" instead;
            // Machine rebuilds the host, so the earlier run has no effect here.
            EnforcesTheBootOrder("LENOVO", Lenovo.Replace("Primary Boot Sequence", "Boot Order"), "BootOrderLenovo1", new[] { "NVMe0", "USB" });

            Assert.Equal("NVMe0:USB HDD;[Excluded from boot order:PXE BOOT]", (string)FirmwareState["settings"]["Boot Order"]);
            Assert.Equal("NVMe0:USB HDD", (string)FirmwareState["settings"]["Automatic Boot Sequence"]);

            // A directory that misses the computer at the first write takes the order at the retry.
            Machine("LENOVO", Lenovo);
            Escrow("Pw0k12", ExpiresIn(5), new ComputerBiosSettings());
            Policy("PasswordLastResultTimeStampLocal", "", @"\Bios");
            Policy("OrderLastResultTimeStampLocal", "", @"\Bios");
            // The computer is read before its entry goes away, so the boot-order run starts with
            // full data while the first directory write misses.
            var computer = _ad.GetComputerInfo("PC1");
            var back = AwayForAWhile(Pc1);
            Console(() => _bios.ModifyBiosBootOrder(computer, "Pw0k12"));
            await back;

            Assert.Equal("NVMe0:USB HDD;[Excluded from boot order:PXE BOOT]", Settings.FirstBootOrderSetting);
        }

        [Fact]
        public void HpMarksTheDevicesOutOfThePolicyDisabled()
        {
            EnforcesTheBootOrder("HP", Hp, "BootOrderHP1", new[] { "USB", "Hard" });

            // With policy USB, Hard, the unmatched Network device is kept at the end and marked
            // Disabled. The legacy list holds no unmatched device, so it only takes the policy
            // order.
            Assert.Equal("USB,Hard Drive,Network Disabled", (string)FirmwareState["settings"]["EFI Boot Order"]);
            Assert.Equal("USB,Hard Drive", (string)FirmwareState["settings"]["Legacy Boot Order"]);
            Assert.Equal("USB,Hard Drive,Network Disabled", Settings.FirstBootOrderSetting);
        }

        [Fact]
        public void DellSendsOnlyThePolicyDevicesOfEachList()
        {
            EnforcesTheBootOrder("Dell Inc.", Dell, "BootOrderDell1", new[] { "USB Storage", "Internal HDD", "Windows Boot Manager" }, DellBoot);

            // Sequences in component order for sources :1 to :5. In list 0, USB Storage becomes 1
            // and Internal HDD 2, and Onboard NIC gets 0 because it is not in the policy. In list
            // 2, Windows Boot Manager becomes 1 and UEFI PXE 0.
            Assert.Equal(new[] { 2, 1, 0, 1, 0 }, ReadHost()["wmi"][@"root\DCIM\SYSMAN"]["DCIM_OrderedComponent"].Select(c => (int)c["AssignedSequence"]));
            Assert.Equal("USB Storage-2-2:Internal HDD-1-1", Settings.FirstBootOrderSetting);
            Assert.Equal("", Settings.SecondBootOrderSetting);
            Assert.Equal("Windows Boot Manager-1-4", Settings.ThirdBootOrderSetting);
            // Each entry reads name, assigned sequence and InstanceID suffix; for example
            // "Internal HDD-2-1" is sequence 2 for the source whose id ends in :1.
            Assert.Equal(new[] { "Internal HDD-2-1", "USB Storage-1-2", "Onboard NIC-0-3" }, _bios.GetBootOrders()[0]);
        }

        [Fact]
        public void ABadDeviceStopsTheBootOrderRead()
        {
            // One device that is not recognised makes the whole read return null rather than a
            // partial list.
            Machine("LENOVO", Lenovo.Replace("USB HDD:NVMe0:PXE BOOT", "Bad Device Type:NVMe0"));

            Assert.Null(_bios.GetBootOrders());
        }

        [Fact]
        public void StoredBootOrdersAreShownInTheirVendorsForm()
        {
            Machine("LENOVO", Lenovo);

            // Colon-separated storage: the excluded part after the semicolon becomes "Excluded-PXE
            // BOOT".
            Assert.Equal(new[] { "NVMe0", "USB HDD", "Excluded-PXE BOOT" }, _bios.GetBootOrderFromString("LENOVO", "NVMe0:USB HDD;[Excluded from boot order:PXE BOOT]"));
            // Comma-separated storage: "Network Disabled" is moved to the end as
            // "Excluded-Network".
            Assert.Equal(new[] { "USB", "Hard Drive", "Excluded-Network" }, _bios.GetBootOrderFromString("HP", "USB,Network Disabled,Hard Drive"));
            // Dash-separated storage: "USB Storage-2-2" shows as Disabled and "Internal HDD-1-0"
            // as Enabled, and a name without dashes is kept as it is.
            Assert.Equal(new[] { "USB Storage - Disabled", "Internal HDD - Enabled", "Floppy" }, _bios.GetBootOrderFromString("Dell Inc.", "USB Storage-2-2:Internal HDD-1-0:Floppy"));
            // An unknown vendor throws exactly System.Exception, not a subclass.
            Assert.Throws<Exception>(() => _bios.GetBootOrderFromString("Acme", "x"));
        }

        [Fact]
        public void TheReportShowsPolicyAndComputerAndWritesBoth()
        {
            Machine("LENOVO", Lenovo);
            Escrow("Pw0k12", 1000, new ComputerBiosSettings());
            Policy("PasswordLength", 16, @"\Bios");
            var results = string.Empty;

            _bios.Test(_ad.GetComputerInfo("PC1"), ref results);

            Assert.Contains("Manage password bios enable : True", results);
            Assert.Contains("Password Length Regkey : 16", results);
            Assert.Contains("Password Length : 16", results);
            Assert.Contains("Computer-Password : Has value", results);
            // Expiry 1000 Unix seconds is 1970-01-01 00:16:40 UTC, which the report shows in local
            // time.
            Assert.Contains("Expiration time : " + new DateTime(1970, 1, 1, 0, 16, 40, DateTimeKind.Utc).ToLocalTime(), results);
            Assert.Contains("Report Password " + Environment.NewLine + "Computer Info " + Environment.NewLine + "Computer-ComputerName : PC1", results);
            Assert.EndsWith("Computer-Settings : " + JsonConvert.SerializeObject(new ComputerBiosSettings()) + " " + Environment.NewLine, results);
            Assert.Equal("Pw0k12", _ad.GetComputerInfo("PC1").Password);
            Assert.Equal(JsonConvert.SerializeObject(new ComputerBiosSettings()), _ad.GetComputerInfo("PC1").Settings);

            // With the expiry attribute removed, the report run writes 0 back, which reads back as
            // the first value of the attribute.
            EditHost(host => ((JObject)host["directory"]["entries"][Pc1]).Remove("boardgentBiosAdmPwdExpirationTime"));
            _bios.Test(_ad.GetComputerInfo("PC1"), ref results);

            Assert.Equal(0, (int)ReadHost()["directory"]["entries"][Pc1]["boardgentBiosAdmPwdExpirationTime"][0]);
        }
    }
}
