using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Tulpep.Boardgent.Utils.Entities;
using Xunit;

namespace Tulpep.Boardgent.Utils.Tests
{
    /// <summary>
    /// Encrypting the fixed volumes and escrowing their keys, operating one volume, and the TPM.
    /// </summary>
    public class BitlockerTests : TestHost
    {
        private readonly ActiveDirectoryUtils _ad;
        private readonly BitlockerCommunication _bitlocker;

        /// <summary>
        /// C: the decrypted system volume, D: a decrypted data volume, G: an encrypted data volume
        /// with only a passphrase, H: a locked one, E: a removable one, and an enabled TPM.
        /// </summary>
        public BitlockerTests()
        {
            // Win32_Volume lists D: before C:, yet the expected result at 165 is C:, D:, G:, H:,
            // the order of the Win32_EncryptableVolume list. E: is DriveType 2, a removable drive,
            // and the letterless volume has no encryptable entry.
            Host("{" + Domain + @", 'wmi': {
                'root\\cimv2': { 'Win32_Volume': [ { 'DriveLetter': 'D:', 'DriveType': 3 }, { 'DriveLetter': 'C:', 'DriveType': 3 }, { 'DriveLetter': null, 'DriveType': 3 },
                    { 'DriveLetter': 'E:', 'DriveType': 2 }, { 'DriveLetter': 'G:', 'DriveType': 3 }, { 'DriveLetter': 'H:', 'DriveType': 3 } ] },
                'root\\cimv2\\Security\\MicrosoftVolumeEncryption': { 'Win32_EncryptableVolume': [
                    { 'DeviceID': 'vol-c', 'DriveLetter': 'C:', 'IsOSVolume': true, 'ConversionStatus': 0, 'LockStatus': 0, 'IdentificationField': 'corp' },
                    { 'DeviceID': 'vol-d', 'DriveLetter': 'D:', 'ConversionStatus': 0, 'LockStatus': 0 },
                    { 'DeviceID': 'vol-e', 'DriveLetter': 'E:', 'ConversionStatus': 0, 'LockStatus': 0 },
                    { 'DeviceID': 'vol-g', 'DriveLetter': 'G:', 'ConversionStatus': 1, 'LockStatus': 0, 'ProtectorsEnabled': true,
                        'Protectors': [ { 'id': '{P-G}', 'type': 8, 'passphrase': 'secret-g' } ] },
                    { 'DeviceID': 'vol-h', 'DriveLetter': 'H:', 'ConversionStatus': 1, 'LockStatus': 1, 'AutoUnlock': true,
                        'Protectors': [ { 'id': '{N-H}', 'type': 3, 'numericalPassword': '111111-222222-333333-444444-555555-666666-777777-888888' },
                            { 'id': '{E-H}', 'type': 2, 'externalKey': '01' } ] } ] },
                'root\\cimv2\\Security\\MicrosoftTpm': { 'Win32_Tpm': [ { 'IsEnabled_InitialValue': true } ] } } }");
            _ad = new ActiveDirectoryUtils(Logging);
            _bitlocker = new BitlockerCommunication(Logging, _ad);
        }

        /// <summary>
        /// Rereads the saved host on every call, so it reflects writes made by Listkeys, Unlock,
        /// Lock or Decrypt. Single throws if no volume, or more than one, has that letter.
        /// </summary>
        private JObject Volume(string letter)
        {
            return ReadHost()["wmi"][@"root\cimv2\Security\MicrosoftVolumeEncryption"]["Win32_EncryptableVolume"].OfType<JObject>().Single(v => (string)v["DriveLetter"] == letter);
        }

        /// <summary>
        /// Protector types follow Win32_EncryptableVolume: 1 TPM, 2 external key, 3 numerical
        /// password, 8 passphrase. Single throws if the volume has none or two of that type.
        /// </summary>
        private static JObject Protector(JObject volume, int type)
        {
            return volume["Protectors"].OfType<JObject>().Single(p => (int)p["type"] == type);
        }

        [Fact]
        public void FixedVolumesAreEncryptedAndTheirKeysEscrowed()
        {
            // Without this policy value Listkeys changes nothing and returns an empty list, as
            // EncryptionIsOffUnlessPolicyTurnsItOn shows.
            Policy("BitlockerEnabled", 1);

            var volumes = _bitlocker.Listkeys(_ad.GetComputerInfo("PC1"));

            Assert.Equal(new[] { "C:", "D:", "G:", "H:" }, volumes.Select(v => v.DriveLetter));
            var c = Volume("C:");
            var d = Volume("D:");
            var g = Volume("G:");
            // ConversionStatus 2 is encryption in progress. The system volume gets a TPM protector
            // and a numerical password, in that order, and no passphrase, so its PwdFixedBitlocker
            // stays null.
            Assert.Equal(2, (int)c["ConversionStatus"]);
            Assert.Equal(new[] { 1, 3 }, c["Protectors"].Select(p => (int)p["type"]));
            Assert.Equal((string)Protector(c, 3)["numericalPassword"], volumes[0].Key);
            // DriveId is the protector id with its braces trimmed, for example "{P-G}" would
            // become "P-G".
            Assert.Equal(((string)Protector(c, 3)["id"]).Trim('{', '}'), volumes[0].DriveId);
            Assert.Null(volumes[0].PwdFixedBitlocker);
            Assert.Matches("^([0-9]{6}-){7}[0-9]{6}$", volumes[0].Key);
            Assert.Equal(2, (int)d["ConversionStatus"]);
            // A decrypted data volume gets a passphrase, an external key and a numerical password,
            // in that order, plus auto-unlock.
            Assert.Equal(new[] { 8, 2, 3 }, d["Protectors"].Select(p => (int)p["type"]));
            Assert.True((bool)d["AutoUnlock"]);
            Assert.Equal((string)Protector(d, 8)["passphrase"], volumes[1].PwdFixedBitlocker);
            Assert.Equal((string)Protector(d, 3)["numericalPassword"], volumes[1].Key);
            // G: was already encrypted with only a passphrase. It keeps that passphrase first and
            // gains an external key and a numerical password after it.
            Assert.Equal(new[] { 8, 2, 3 }, g["Protectors"].Select(p => (int)p["type"]));
            Assert.True((bool)g["AutoUnlock"]);
            Assert.Equal((string)Protector(g, 3)["numericalPassword"], volumes[2].Key);
            // H: is locked, so it is listed with empty Key and DriveId and is left out of both
            // directory values below.
            Assert.Equal(new[] { "", "" }, new[] { volumes[3].Key, volumes[3].DriveId });
            Assert.Equal(0, (int)Volume("E:")["ConversionStatus"]);
            var pc = ReadHost()["directory"]["entries"][Pc1];
            // The directory value joins "letter.DriveId" per escrowed volume with commas, stored
            // as the first value of msFVE-RecoveryGuid on PC1's entry.
            Assert.Equal($"C:.{volumes[0].DriveId},D:.{volumes[1].DriveId},G:.{volumes[2].DriveId}", (string)pc["msFVE-RecoveryGuid"][0]);
            // Each part is "letter.key.passphrase". C: has no passphrase, and G:'s existing
            // passphrase is not escrowed, so both parts end in a bare dot.
            Assert.Equal($"C:.{volumes[0].Key}.,D:.{volumes[1].Key}.{volumes[1].PwdFixedBitlocker},G:.{volumes[2].Key}.", (string)pc["msFVE-RecoveryPassword"][0]);
        }

        [Fact]
        public async Task ADirectoryThatMissesTheComputerAtFirstGetsTheKeysAtTheRetry()
        {
            Policy("BitlockerEnabled", 1);
            // The computer record is fetched before the entry goes away, so Listkeys has a record
            // to write to.
            var computer = _ad.GetComputerInfo("PC1");
            // The host helper takes PC1's entry away for a while. The returned task is awaited so
            // the check sees the state after Listkeys retried.
            var back = AwayForAWhile(Pc1);

            var volumes = _bitlocker.Listkeys(computer);
            await back;

            Assert.Equal($"C:.{volumes[0].DriveId},D:.{volumes[1].DriveId},G:.{volumes[2].DriveId}", (string)ReadHost()["directory"]["entries"][Pc1]["msFVE-RecoveryGuid"][0]);
        }

        [Fact]
        public void EncryptionIsOffUnlessPolicyTurnsItOn()
        {
            // A snapshot of the whole host text. Equality afterwards shows that no WMI or
            // directory state was written.
            var before = ReadHost().ToString();

            Assert.Empty(_bitlocker.Listkeys(_ad.GetComputerInfo("PC1")));
            Assert.Equal(before, ReadHost().ToString());
        }

        [Fact]
        public void AVolumeIsReadLockedUnlockedAndDecrypted()
        {
            // H: starts with ConversionStatus 1 and LockStatus 1, fully encrypted and locked.
            Assert.Equal(ConversionStatus.FullyEncrypted, _bitlocker.GetConversionStatusVolume("H:"));
            Assert.Equal(LockStatus.Locked, _bitlocker.GetLockStatusVolume("H:"));
            // A locked volume reports no protectors. After unlocking, the external-key protector
            // shows up under its braced id.
            Assert.Empty(_bitlocker.GetKeyProtectors("H:"));
            // A wrong numerical password returns false. The one stored on H: unlocks it.
            Assert.False(_bitlocker.Unlock("H:", "000000-000000-000000-000000-000000-000000-000000-000000"));
            Assert.True(_bitlocker.Unlock("H:", "111111-222222-333333-444444-555555-666666-777777-888888"));
            Assert.Equal(LockStatus.Unlocked, _bitlocker.GetLockStatusVolume("H:"));
            Assert.Equal(KeyProtectors.ExternalKey, _bitlocker.GetKeyProtectors("H:")["{E-H}"]);
            // C: carries an IdentificationField and reads true. Z: has no volume and reads false.
            Assert.True(_bitlocker.GetIdentifierField("C:"));
            Assert.False(_bitlocker.GetIdentifierField("Z:"));

            // Locking H: clears its AutoUnlock and sets LockStatus back to 1. Locking the OS
            // volume C: fails.
            Assert.True(_bitlocker.LockVolumen("H:"));
            Assert.False((bool)Volume("H:")["AutoUnlock"]);
            Assert.Equal(1, (int)Volume("H:")["LockStatus"]);
            Assert.False(_bitlocker.GetIdentifierField("H:"));
            Assert.False(_bitlocker.LockVolumen("C:"));

            // D: is fully decrypted, so Decrypt fails. G: goes to DecryptionInProgress and loses
            // every protector.
            Assert.False(_bitlocker.Decrypt("D:"));
            Assert.True(_bitlocker.Decrypt("G:"));
            Assert.Equal(ConversionStatus.DecryptionInProgress, _bitlocker.GetConversionStatusVolume("G:"));
            Assert.Empty(Volume("G:")["Protectors"]);
        }

        [Fact]
        public void AnExternalKeyIsReadFromItsFile()
        {
            var file = Path.Combine(Folder, "key.bek");
            // Three bytes are written. GetKeyFromFile returns them as upper-case hex pairs joined
            // by hyphens, and returns an empty string for a file that does not exist.
            File.WriteAllBytes(file, new byte[] { 0x01, 0xAB, 0xFF });

            Assert.Equal("01-AB-FF", _bitlocker.GetKeyFromFile("D:", file));
            Assert.Equal("", _bitlocker.GetKeyFromFile("D:", Path.Combine(Folder, "missing.bek")));
        }

        [Fact]
        public void TheTpmIsTurnedOn()
        {
            // ActivateTPM follows the TPM's IsEnabled_InitialValue: true before the edit, false
            // after. GetVolumes returns true both times.
            Assert.True(_bitlocker.ActivateTPM());
            Assert.True(_bitlocker.GetVolumes());

            EditHost(host =>
            {
                host["wmi"][@"root\cimv2\Security\MicrosoftTpm"]["Win32_Tpm"][0]["IsEnabled_InitialValue"] = false;
            });

            Assert.False(_bitlocker.ActivateTPM());
            Assert.True(_bitlocker.GetVolumes());
        }
    }
}
