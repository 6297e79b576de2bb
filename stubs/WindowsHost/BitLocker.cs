// Stand-in for the BitLocker and TPM devices: Win32_EncryptableVolume and Win32_Tpm methods run on the volume and chip state of the STUB_HOST file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace WindowsHost
{
    /// <summary>
    /// A volume instance holds, beside DeviceID and DriveLetter: ConversionStatus, LockStatus,
    /// IsOSVolume, AutoUnlock, ProtectorsEnabled, IdentificationField and Protectors (each with id,
    /// type, and its numericalPassword, passphrase or externalKey). A Win32_Tpm instance holds
    /// IsEnabled_InitialValue and IsOwned_InitialValue.
    /// </summary>
    internal static class BitLocker
    {
        private const uint Ok = 0;
        private const uint VolumeLocked = 0x80310000;
        private const uint NotEncrypted = 0x80310008;
        private const uint AutoUnlockNotEnabled = 0x80310017;
        private const uint TpmNotEnabled = 0x80310018;
        private const uint OsVolume = 0x80310019;
        private const uint FailedAuthentication = 0x80310027;
        private const uint NotOsVolume = 0x80310028;
        private const uint NoTpm = 0x8028400F;
        private const uint InvalidArgument = 0x80070057;
        private const uint FileNotFound = 0x80070002;

        private static readonly RandomNumberGenerator _random = RandomNumberGenerator.Create();

        private static Dictionary<string, object> Result(uint code, string name = null, object value = null)
        {
            var result = new Dictionary<string, object> { { "ReturnValue", code } };
            if (name != null)
            {
                result[name] = value;
            }
            return result;
        }

        private static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            _random.GetBytes(bytes);
            return bytes;
        }

        /// <summary>
        /// A 48-digit recovery password: eight blocks of six digits, each a multiple of 11 below
        /// 720896.
        /// </summary>
        private static string NewRecoveryPassword()
        {
            var bytes = RandomBytes(16);
            return string.Join("-", Enumerable.Range(0, 8).Select(i => (BitConverter.ToUInt16(bytes, i * 2) * 11).ToString("D6")));
        }

        private static Dictionary<string, object> AddProtector(JArray protectors, int type, string field = null, string value = null)
        {
            var protector = new JObject { ["id"] = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}", ["type"] = type };
            if (field != null)
            {
                protector[field] = value;
            }
            protectors.Add(protector);
            return Result(Ok, "VolumeKeyProtectorID", (string)protector["id"]);
        }

        public static Dictionary<string, object> Volume(JObject state, JObject volume, string method, ManagementBaseObject inParameters)
        {
            var status = (int?)volume["ConversionStatus"] ?? 0;
            var os = (bool?)volume["IsOSVolume"] == true;
            var protectors = volume["Protectors"] as JArray ?? (JArray)(volume["Protectors"] = new JArray());
            var protector = protectors.OfType<JObject>().FirstOrDefault(p => (string)p["id"] == (string)inParameters["VolumeKeyProtectorID"]);
            if ((int?)volume["LockStatus"] == 1 && method != "GetLockStatus" && method != "UnlockWithNumericalPassword")
            {
                return Result(VolumeLocked, "IsAutoUnlockEnabled", false);
            }
            switch (method)
            {
                case "GetKeyProtectors":
                    // The optional KeyProtectorType argument is ignored, so every protector id
                    // comes back, whereas the real method lists only the protectors of the given
                    // type.
                    return Result(Ok, "VolumeKeyProtectorID", protectors.Select(p => (string)p["id"]).ToArray());
                case "GetKeyProtectorType":
                    return protector == null ? Result(InvalidArgument) : Result(Ok, "KeyProtectorType", (uint)protector["type"]);
                case "GetKeyProtectorNumericalPassword":
                    return (int?)protector?["type"] != 3 ? Result(InvalidArgument) : Result(Ok, "NumericalPassword", (string)protector["numericalPassword"]);
                case "ProtectKeyWithExternalKey":
                    // Any ExternalKey argument is ignored and a new random key is always made,
                    // which the real method does only when no key is given.
                    return AddProtector(protectors, 2, "externalKey", BitConverter.ToString(RandomBytes(32)));
                case "ProtectKeyWithNumericalPassword":
                    // Any NumericalPassword argument is ignored and a new recovery password is
                    // always made, unlike the real method, which uses a password it is given.
                    return AddProtector(protectors, 3, "numericalPassword", NewRecoveryPassword());
                case "ProtectKeyWithPassphrase":
                    return AddProtector(protectors, 8, "passphrase", (string)inParameters["Passphrase"]);
                case "ProtectKeyWithTPM":
                    var tpm = WmiState.Instances(state, @"root\cimv2\Security\MicrosoftTpm", "Win32_Tpm").FirstOrDefault();
                    if (tpm == null)
                    {
                        return Result(NoTpm);
                    }
                    return (bool?)tpm["IsEnabled_InitialValue"] == true ? AddProtector(protectors, 1) : Result(TpmNotEnabled);
                case "IsAutoUnlockEnabled":
                    return os ? Result(OsVolume, "IsAutoUnlockEnabled", false) : Result(Ok, "IsAutoUnlockEnabled", (bool?)volume["AutoUnlock"] == true);
                case "EnableAutoUnlock":
                    if (os || (int?)protector?["type"] != 2)
                    {
                        return Result(os ? OsVolume : InvalidArgument);
                    }
                    volume["AutoUnlock"] = true;
                    return Result(Ok);
                case "DisableAutoUnlock":
                    if (os || (bool?)volume["AutoUnlock"] != true)
                    {
                        return Result(os ? OsVolume : AutoUnlockNotEnabled);
                    }
                    volume["AutoUnlock"] = false;
                    return Result(Ok);
                case "ClearAllAutoUnlockKeys":
                    if (!os)
                    {
                        return Result(NotOsVolume);
                    }
                    foreach (var other in WmiState.Instances(state, @"root\cimv2\Security\MicrosoftVolumeEncryption", "Win32_EncryptableVolume"))
                    {
                        other["AutoUnlock"] = false;
                    }
                    return Result(Ok);
                case "DisableKeyProtectors":
                case "EnableKeyProtectors":
                    volume["ProtectorsEnabled"] = method == "EnableKeyProtectors";
                    return Result(Ok);
                case "DeleteKeyProtectors":
                    protectors.Clear();
                    volume["AutoUnlock"] = false;
                    return Result(Ok);
                case "Encrypt":
                    // Conversion stops at status 2, encryption in progress, and never reaches 1,
                    // fully encrypted, as a real volume does once encryption ends.
                    volume["ConversionStatus"] = 2;
                    return Result(Ok);
                case "Decrypt":
                    if (status == 0)
                    {
                        return Result(NotEncrypted);
                    }
                    volume["ConversionStatus"] = 3;
                    return Result(Ok);
                case "Lock":
                    if (os || status == 0)
                    {
                        return Result(os ? OsVolume : NotEncrypted);
                    }
                    volume["LockStatus"] = 1;
                    return Result(Ok);
                case "UnlockWithNumericalPassword":
                    if (!protectors.Any(p => (int?)p["type"] == 3 && (string)p["numericalPassword"] == (string)inParameters["NumericalPassword"]))
                    {
                        return Result(FailedAuthentication);
                    }
                    volume["LockStatus"] = 0;
                    return Result(Ok);
                case "GetConversionStatus":
                    return Result(Ok, "ConversionStatus", (uint)status);
                case "GetLockStatus":
                    return Result(Ok, "LockStatus", (uint?)volume["LockStatus"] ?? 0);
                case "GetExternalKeyFromFile":
                    var file = (string)inParameters["PathWithFileName"];
                    // The whole file comes back as the key, whereas the real method extracts the
                    // key from a file written by SaveExternalKeyToFile.
                    return File.Exists(file) ? Result(Ok, "ExternalKey", File.ReadAllBytes(file)) : Result(FileNotFound);
                case "GetIdentificationField":
                    return Result(Ok, "IdentificationField", (string)volume["IdentificationField"] ?? string.Empty);
            }
            // Any other method throws NotSupportedException here instead of running as it would on
            // the real class.
            throw new NotSupportedException("Win32_EncryptableVolume." + method);
        }

        public static Dictionary<string, object> Tpm(JObject state, JObject tpm, string method, ManagementBaseObject inParameters)
        {
            switch (method)
            {
                case "IsEnabled":
                    return Result(Ok, "IsEnabled", (bool?)tpm["IsEnabled_InitialValue"] == true);
                case "Clear":
                    tpm["IsOwned_InitialValue"] = false;
                    return Result(Ok);
                case "Enable":
                    tpm["IsEnabled_InitialValue"] = true;
                    return Result(Ok);
            }
            throw new NotSupportedException("Win32_Tpm." + method);
        }
    }
}
