/*
 * Manages BitLocker on local volumes through WMI and stores recovery data for them in Active
 * Directory. Listkeys drives the main path: it lists lettered volumes, reads each fixed volume's
 * conversion status, then either starts encryption with Encrypt or, for an unlocked encrypted
 * volume, makes sure the protectors exist with AddNumericalAndExternal, and writes the collected
 * data to the computer object with retries. Every volume method runs its own
 * Win32_EncryptableVolume query, picks the volume by comparing DriveLetter, and checks each WMI
 * ReturnValue against the success code before going on. The only shared state is the logger and
 * Active Directory helper given to the constructor. Lock, unlock, decrypt, TPM, MAC address and
 * host name methods stand apart from that path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.IO;
using System.Management;
using System.Diagnostics;
using Tulpep.Boardgent.Utils.Entities;
using System.Threading;

namespace Tulpep.Boardgent.Utils
{
    /// <summary>
    /// Wraps the Win32_EncryptableVolume and Win32_Tpm WMI classes and the Active Directory write.
    /// It keeps no volume state between calls: every method queries WMI again, so results reflect
    /// the machine at the moment of the call.
    /// </summary>
    public class BitlockerCommunication
    {
        /// <summary>
        /// Receives error, info and debug messages. Encrypt logs its failures here instead of
        /// throwing them to the caller.
        /// </summary>
        private Logging _logging;
        private BitlockerEncryptFunctions _bitlockerEncryptFunctions;
        /// <summary>
        /// Used only by Listkeys, to write the joined drive IDs and passwords to the computer
        /// object.
        /// </summary>
        private ActiveDirectoryUtils _activeDirectoryUtils;

        public BitlockerCommunication(Logging logging, ActiveDirectoryUtils activeDirectoryUtils)
        {
            _logging = logging;
            _activeDirectoryUtils = activeDirectoryUtils;
            // The encrypt helper is built here from the same logger, while the Active Directory
            // helper is stored exactly as the caller passed it.
            _bitlockerEncryptFunctions = new BitlockerEncryptFunctions(_logging);
        }

        /// <summary>
        /// Returns one Volume entry for each fixed volume that was encrypted, given protectors, or
        /// found locked. The list is empty when the BitlockerEnabled setting is missing or zero.
        /// Volumes in any other conversion or lock state add no entry. Exceptions from ListVolumens
        /// or AddNumericalAndExternal leave this method, while Encrypt logs its own errors and
        /// returns empty strings.
        /// </summary>
        public List<Volume> Listkeys(Computer computer)
        {
            // The registry value is cast to a nullable int, so a missing value reads as 0 and
            // turns BitLocker handling off. A value of another boxed type would make the cast
            // throw.
            var bitlockerEnabled = ((int?)RegKeys.GetBoardgentRegistrySetting("BitlockerEnabled", "")).GetValueOrDefault() != 0;
            List <Volume> volumes = new List<Volume>();
            // Volumes are listed even when the feature is off, but only the fixed ones are used
            // below.
            var volumesInfo = ListVolumens();
            if (bitlockerEnabled)
            {
                // Only volumes reported as DriveType.Fixed are handled here. Removable and network
                // drives are skipped.
                foreach(var volume in volumesInfo.Where(x => x.Value == System.IO.DriveType.Fixed))
                {
                    // A volume that reports the locked result code comes back as FullyEncrypted.
                    // It then takes the second branch and is caught by the lock check there.
                    var status = GetConversionStatusVolume(volume.Key);
                    var escrowKeys = false;
                    // Decrypted volumes, and volumes that are decrypting or paused while
                    // decrypting, are encrypted again from scratch. Their new keys are always
                    // escrowed.
                    if (status == ConversionStatus.FullyDecrypted || status == ConversionStatus.DecryptionInProgress || status == ConversionStatus.DecryptionPaused)
                    {
                        // The tuple holds the numerical password, the protector ID without braces,
                        // and the passphrase. All three are empty strings if Encrypt logged a
                        // failure.
                        var encrypt = Encrypt(volume.Key);
                        volumes.Add(new Volume(volume.Key, encrypt.Item1, encrypt.Item2, encrypt.Item3));
                        escrowKeys = true;
                    }
                    else if (status == ConversionStatus.FullyEncrypted || status == ConversionStatus.EncryptionPaused || status == ConversionStatus.EncryptionInProgress)
                    {
                        // Only an unlocked volume can have its protectors read and added. A volume
                        // in any other lock state except Locked adds no entry.
                        var lockStatus = GetLockStatusVolume(volume.Key);

                        if (lockStatus == LockStatus.Unlocked)
                        {
                            // A numerical password that this call adds is escrowed like a new
                            // encryption; one the volume already had is not written again.
                            var hadNumericalPassword = GetKeyProtectors(volume.Key).ContainsValue(KeyProtectors.NumericalPassword);
                            // The tuple holds the numerical password and its protector ID without
                            // braces. A failure here throws out of Listkeys.
                            var keys = AddNumericalAndExternal(volume.Key);
                            volumes.Add(new Volume(volume.Key, keys.Item1, keys.Item2, null));
                            // For example, a volume with no numerical password gets a new one, so
                            // its keys are escrowed. A volume that already had one is listed but
                            // not written again.
                            escrowKeys = !hadNumericalPassword && !string.IsNullOrEmpty(keys.Item1);
                        }
                        else if (lockStatus == LockStatus.Locked)
                        {
                            // A locked volume keeps its place in the list with empty ID and
                            // password, so the joined strings below still name its drive letter.
                            volumes.Add(new Volume(volume.Key, String.Empty, String.Empty, null));
                            _logging.Error("Error " + volume.Key + " is locked");                                                       
                        }
                    }

                    // Escrow runs once per volume that needs it, but each write carries every
                    // volume gathered so far. Later writes therefore repeat the earlier volumes'
                    // data.
                    if (escrowKeys)
                    {
                        // Builds entries such as "C:.id1,D:.id2" from the volumes collected up to
                        // this point, in the order ListVolumens returned them.
                        computer.BitlockerGuid = String.Join(",", volumes.Select(x => x.DriveLetter + "." + x.DriveId));
                        // Each entry is letter, password and passphrase joined by dots. A null
                        // passphrase, which is set for volumes that were not freshly encrypted
                        // with one, joins as an empty string, so an entry ends with a trailing
                        // dot.
                        computer.BitlockerPassword = String.Join(",", volumes.Select(x => x.DriveLetter + "." + x.Key + "." + x.PwdFixedBitlocker));                       

                        // At most Constants.RetiresToReportAD writes are tried. If all of them
                        // fail, the loop ends with only errors logged and the method goes on.
                        int attempts = 0;
                        while (attempts < Constants.RetiresToReportAD)
                        {
                            try
                            {
                                // The returned object replaces the caller's reference only when
                                // the write succeeded, so a null result leaves it for the retry.
                                var savedComputer = _activeDirectoryUtils.SetBiclockerPassword(computer);
                                if (savedComputer != null)
                                {
                                    computer = savedComputer;
                                    _logging.Info(String.Format("Bitlocker keys saved in AD: {0}", computer));
                                    break;
                                }
                            }
                            catch
                            {
                                _logging.Error("Error saving bitlocker keys in AD");
                            }

                            // A null result and an exception both count as one attempt, and each
                            // is followed by a sleep of Constants.TimeToSleep before the next try.
                            attempts++;
                            Thread.Sleep(Constants.TimeToSleep);
                        }
                    }
                }

                // Logging runs only when the feature is on, since the list is empty otherwise.
                foreach (var item in volumes)
                {
                    _logging.Debug("Drive Letter: $" + item.DriveLetter + ". Drive Id: $" + item.DriveId);
                }
            }

            return volumes;
        }

        /// <summary>
        /// Maps each lettered volume to its drive type, sorted by drive letter. Volumes without a
        /// letter are left out. A drive letter that appears twice would make Dictionary.Add throw.
        /// </summary>
        public List<KeyValuePair<string, DriveType>> ListVolumens()
        {
            Dictionary <string, DriveType> volumes = new Dictionary<string, DriveType>();
            // Uses the standard Win32_Volume class in the default namespace rather than the
            // BitLocker namespace, so it also sees volumes that BitLocker does not report.
            var mgmtScope = new ManagementScope(@"\\.\root\CIMV2");
            var mgmtQuery = new SelectQuery("SELECT * FROM Win32_Volume");
            using (var mgmtSearcher = new ManagementObjectSearcher(mgmtScope, mgmtQuery))
            using (var mgmtObjectCollection = mgmtSearcher.Get())
            {
                foreach (ManagementObject mgmtObject in mgmtObjectCollection)
                {
                    // A null or blank DriveLetter marks a volume that has no letter. Such a volume
                    // is skipped, and its DriveType is never parsed.
                    var driveLetter = mgmtObject["DriveLetter"]?.ToString();
                    if (!String.IsNullOrWhiteSpace(driveLetter))
                    {
                        // int.Parse throws if DriveType is absent, because the null-conditional
                        // call then passes null.
                        var driveType = int.Parse(mgmtObject["DriveType"]?.ToString());                        

                        volumes.Add(driveLetter, (DriveType)driveType);
                    }

                    mgmtObject.Dispose();
                }
            }

            // Ordering by key gives a stable drive order such as "C:", "D:", "E:", which sets the
            // order of the joined strings written to Active Directory.
            return volumes.OrderBy(x => x.Key).ToList();
        }

        /// <summary>
        /// Maps each protector ID on the volume to its type. The result is empty if no volume
        /// matches or if listing the protectors fails. AddNumericalAndExternal and Listkeys both
        /// use it to decide what already exists.
        /// </summary>
        public Dictionary<string, KeyProtectors> GetKeyProtectors(string driveLetter)
        {
            Dictionary<string, KeyProtectors> keyProtectors = new Dictionary<string, KeyProtectors>();

            var mgmtScope = new ManagementScope(@"\\.\root\CIMV2\Security\MicrosoftVolumeEncryption");
            var mgmtQuery = new SelectQuery("SELECT * FROM Win32_EncryptableVolume");
            using (var mgmtSearcher = new ManagementObjectSearcher(mgmtScope, mgmtQuery))
            using (var mgmtObjectCollection = mgmtSearcher.Get())
            {
                foreach (ManagementObject mgmtObject in mgmtObjectCollection)
                {
                    // Drive letters are compared with == on strings, so the caller must pass the
                    // same form that WMI reports, for example "C:".
                    if (mgmtObject["DriveLetter"]?.ToString() == driveLetter)
                    {
                        // Without an input filter, GetKeyProtectors returns the IDs of all
                        // protector types in VolumeKeyProtectorID.
                        var inParam = mgmtObject.GetMethodParameters("GetKeyProtectors");
                        var outParam = mgmtObject.InvokeMethod("GetKeyProtectors", inParam, null);

                        var outRes = UInt32.Parse(outParam["ReturnValue"].ToString());
                        var ids = (string[])outParam["VolumeKeyProtectorID"];

                        // Protector types are looked up only when the ID list was returned
                        // successfully. Otherwise the result stays empty.
                        if (outRes == (int)BitlockerErrorCode.TPM_E_SUCCESS)
                        {
                            foreach (var id in ids)
                            {
                                inParam = mgmtObject.GetMethodParameters("GetKeyProtectorType");
                                inParam["VolumeKeyProtectorID"] = id;
                                outParam = mgmtObject.InvokeMethod("GetKeyProtectorType", inParam, null);
                                outRes = UInt32.Parse(outParam["ReturnValue"].ToString());

                                // Each ID needs its own GetKeyProtectorType call. The unsigned
                                // type code is narrowed to int and cast to the KeyProtectors enum.
                                keyProtectors.Add(id, (KeyProtectors)(int)UInt32.Parse(outParam["KeyProtectorType"].ToString()));
                            }
                        }
                    }

                    mgmtObject.Dispose();
                }
            }

            return keyProtectors;
        }

        /// <summary>
        /// Reads an external key from the given file for the matching volume. It returns the key
        /// bytes as dash-separated hex, or an empty string when no volume matches or the call
        /// fails.
        /// </summary>
        public string GetKeyFromFile(string driveLetter, string filename)
        {
            string ret = String.Empty;
            
            var mgmtScope = new ManagementScope(@"\\.\root\CIMV2\Security\MicrosoftVolumeEncryption");
            var mgmtQuery = new SelectQuery("SELECT * FROM Win32_EncryptableVolume");
            using (var mgmtSearcher = new ManagementObjectSearcher(mgmtScope, mgmtQuery))
            using (var mgmtObjectCollection = mgmtSearcher.Get())
            {
                foreach (ManagementObject mgmtObject in mgmtObjectCollection)
                {
                    if (mgmtObject["DriveLetter"]?.ToString() == driveLetter)
                    {
                        var inParam = mgmtObject.GetMethodParameters("GetExternalKeyFromFile");
                        inParam["PathWithFileName"] = filename;
                        var outParam = mgmtObject.InvokeMethod("GetExternalKeyFromFile", inParam, null);
                        var outRes = UInt32.Parse(outParam["ReturnValue"].ToString());
                        if (outRes == (int)BitlockerErrorCode.TPM_E_SUCCESS)
                        {
                            // BitConverter.ToString writes each byte as two hex digits joined by
                            // dashes, so the bytes 0x1A and 0x2B become "1A-2B".
                            ret = BitConverter.ToString((byte[])outParam["ExternalKey"]);
                        }
                    }

                    mgmtObject.Dispose();
                }
            }

            return ret;
        }

        /// <summary>
        /// Makes sure an unlocked volume has an external key with auto-unlock and a numerical
        /// password, adding only what is missing. It returns that password with its protector ID.
        /// Any failed WMI step throws, and the result is a pair of empty strings if no volume
        /// matches.
        /// </summary>
        public Tuple<string, string>AddNumericalAndExternal(string driveLetter)
        {
            Tuple<string, string> ret = new Tuple<string, string>(String.Empty, String.Empty);

            var mgmtScope = new ManagementScope(@"\\.\root\CIMV2\Security\MicrosoftVolumeEncryption");
            var mgmtQuery = new SelectQuery("SELECT * FROM Win32_EncryptableVolume");
            using (var mgmtSearcher = new ManagementObjectSearcher(mgmtScope, mgmtQuery))
            using (var mgmtObjectCollection = mgmtSearcher.Get())
            {
                foreach (ManagementObject mgmtObject in mgmtObjectCollection)
                {
                    if (mgmtObject["DriveLetter"]?.ToString() == driveLetter)
                    {                        
                        // The protector list is read once, before anything is added. Both checks
                        // below therefore see the volume as it was when the call began.
                        var keyProtectors = GetKeyProtectors(driveLetter);

                        // With no external key present, one is created and auto-unlock is turned
                        // on for it. With one present, auto-unlock is only switched on if it is
                        // off.
                        if (!keyProtectors.Any(x => x.Value == KeyProtectors.ExternalKey))
                        {
                            var inParam = mgmtObject.GetMethodParameters("ProtectKeyWithExternalKey");
                            var outParam = mgmtObject.InvokeMethod("ProtectKeyWithExternalKey", inParam, null);
                            var outRes = UInt32.Parse(outParam["ReturnValue"].ToString());
                            // The ID is read before the result is checked, so a failed call must
                            // still return a VolumeKeyProtectorID property for this line not to
                            // throw.
                            var id = outParam["VolumeKeyProtectorID"].ToString();

                            if (outRes == (int)BitlockerErrorCode.TPM_E_SUCCESS)
                            {
                                inParam = mgmtObject.GetMethodParameters("EnableAutoUnlock");
                                inParam["VolumeKeyProtectorID"] = id;
                                outParam = mgmtObject.InvokeMethod("EnableAutoUnlock", inParam, null);
                                outRes = UInt32.Parse(outParam["ReturnValue"].ToString());
                            }
                            else
                            {
                                throw new Exception(String.Format("Error adding external key {0} - {1}", driveLetter, outRes));
                            }
                        }
                        else
                        {
                            // IsAutoUnlockEnabled is asked first so EnableAutoUnlock runs only
                            // when it is needed.
                            var inParam = mgmtObject.GetMethodParameters("IsAutoUnlockEnabled");
                            var outParam = mgmtObject.InvokeMethod("IsAutoUnlockEnabled", inParam, null);

                            var outRes = UInt32.Parse(outParam["ReturnValue"].ToString());
                            var enabled = Boolean.Parse(outParam["IsAutoUnlockEnabled"].ToString());

                            // A return code equal to Constants.ResponseVolumeWithOS is treated as
                            // no error and leaves auto-unlock as it is. Any other failing code
                            // throws.
                            if (outRes == (int)BitlockerErrorCode.TPM_E_SUCCESS && !enabled)
                            {
                                inParam = mgmtObject.GetMethodParameters("EnableAutoUnlock");
                                // When several external keys exist, the first one listed gets
                                // auto-unlock.
                                inParam["VolumeKeyProtectorID"] = keyProtectors.FirstOrDefault(x => x.Value == KeyProtectors.ExternalKey).Key;
                                outRes = UInt32.Parse(mgmtObject.InvokeMethod("EnableAutoUnlock", inParam, null)["ReturnValue"].ToString());
                            }
                            else if (outRes != (int)BitlockerErrorCode.TPM_E_SUCCESS && outRes != Constants.ResponseVolumeWithOS)
                            {
                                throw new Exception(String.Format("Error adding auto unlock {0} - {1}", driveLetter, outRes));
                            }
                        }

                        // The numerical password is added after the external key, and only when
                        // the earlier snapshot had none. Listkeys relies on this when it decides
                        // whether to escrow.
                        if (!keyProtectors.Any(x => x.Value == KeyProtectors.NumericalPassword))
                        {
                            var inParam = mgmtObject.GetMethodParameters("ProtectKeyWithNumericalPassword");
                            var outParam = mgmtObject.InvokeMethod("ProtectKeyWithNumericalPassword", inParam, null);
                            var outRes = UInt32.Parse(outParam["ReturnValue"].ToString());
                            var id = outParam["VolumeKeyProtectorID"].ToString();

                            if (outRes == (int)BitlockerErrorCode.TPM_E_SUCCESS)
                            {
                                inParam = mgmtObject.GetMethodParameters("GetKeyProtectorNumericalPassword");
                                inParam["VolumeKeyProtectorID"] = id;
                                outParam = mgmtObject.InvokeMethod("GetKeyProtectorNumericalPassword", inParam, null);
                                outRes = UInt32.Parse(outParam["ReturnValue"].ToString());

                                if (outRes == (int)BitlockerErrorCode.TPM_E_SUCCESS)
                                {
                                    // Braces are stripped from the ID, so "{AB12-CD34}" is
                                    // returned as "AB12-CD34". The same form is produced in
                                    // Encrypt.
                                    ret = new Tuple<string, string>(outParam["NumericalPassword"].ToString(), id.Replace("{", "").Replace("}", ""));
                                }
                                else
                                {
                                    throw new Exception(String.Format("Error getting numerical password {0} - {1}", driveLetter, outRes));
                                }
                            }
                            else
                            {
                                throw new Exception(String.Format("Error adding numerical password {0} - {1}", driveLetter, outRes));
                            }
                        }
                        else
                        {
                            // For an existing password the first numerical-password protector is
                            // reused, and its password is read back the same way as a new one.
                            var id = keyProtectors.FirstOrDefault(x => x.Value == KeyProtectors.NumericalPassword).Key;
                            var inParam = mgmtObject.GetMethodParameters("GetKeyProtectorNumericalPassword");
                            inParam["VolumeKeyProtectorID"] = id;
                            var outParam = mgmtObject.InvokeMethod("GetKeyProtectorNumericalPassword", inParam, null);
                            var outRes = UInt32.Parse(outParam["ReturnValue"].ToString());

                            if (outRes == (int)BitlockerErrorCode.TPM_E_SUCCESS)
                            {
                                ret = new Tuple<string, string>(outParam["NumericalPassword"].ToString(), id.Replace("{", "").Replace("}", ""));
                            }
                            else
                            {
                                throw new Exception(String.Format("Error getting numerical password {0} - {1}", driveLetter, outRes));
                            }
                        }
                        
                    }

                    mgmtObject.Dispose();
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns the BitLocker conversion status of the volume. The result is None when no volume
        /// matches or the call fails with any code other than the locked-volume code.
        /// </summary>
        public ConversionStatus GetConversionStatusVolume(string driveLetter)
        {
            ConversionStatus ret = ConversionStatus.None;

            var mgmtScope = new ManagementScope(@"\\.\root\CIMV2\Security\MicrosoftVolumeEncryption");
            var mgmtQuery = new SelectQuery("SELECT * FROM Win32_EncryptableVolume");
            using (var mgmtSearcher = new ManagementObjectSearcher(mgmtScope, mgmtQuery))
            using (var mgmtObjectCollection = mgmtSearcher.Get())
            {
                foreach (ManagementObject mgmtObject in mgmtObjectCollection)
                {
                    if (mgmtObject["DriveLetter"]?.ToString() == driveLetter)
                    {
                        var inParam = mgmtObject.GetMethodParameters("GetConversionStatus");
                        if (inParam != null)
                        {
                            // A precision factor of 3 asks WMI to report the encryption percentage
                            // with three decimal places. Only the status is used here.
                            inParam["PrecisionFactor"] = 3;
                        }
                        var outParam = mgmtObject.InvokeMethod("GetConversionStatus", inParam, null);
                        var outRes = UInt32.Parse(outParam["ReturnValue"].ToString());

                        if (outRes == (int)BitlockerErrorCode.TPM_E_SUCCESS)
                        {
                            // The unsigned status code is narrowed to int and cast to the
                            // ConversionStatus enum.
                            ret = (ConversionStatus)(int)UInt32.Parse(outParam["ConversionStatus"].ToString());
                        }
                        else if (outRes == Constants.ResponseVolumeLocked)
                        {
                            // A locked volume cannot report its status, so it is assumed to be
                            // fully encrypted. Listkeys then checks the lock state itself.
                            ret = ConversionStatus.FullyEncrypted;
                        }
                    }

                    mgmtObject.Dispose();
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns the lock state of the volume, or None when no volume matches. The LockStatus
        /// output is converted to the enum without looking at ReturnValue.
        /// </summary>
        public LockStatus GetLockStatusVolume(string driveLetter)
        {
            LockStatus ret = LockStatus.None;

            var mgmtScope = new ManagementScope(@"\\.\root\CIMV2\Security\MicrosoftVolumeEncryption");
            var mgmtQuery = new SelectQuery("SELECT * FROM Win32_EncryptableVolume");
            using (var mgmtSearcher = new ManagementObjectSearcher(mgmtScope, mgmtQuery))
            using (var mgmtObjectCollection = mgmtSearcher.Get())
            {
                foreach (ManagementObject mgmtObject in mgmtObjectCollection)
                {
                    if (mgmtObject["DriveLetter"]?.ToString() == driveLetter)
                    {
                        var inParam = mgmtObject.GetMethodParameters("GetLockStatus");
                        var outParam = mgmtObject.InvokeMethod("GetLockStatus", inParam, null);
                        var outRes = UInt32.Parse(outParam["ReturnValue"].ToString());

                        ret = (LockStatus)(int)UInt32.Parse(outParam["LockStatus"].ToString());
                    }

                    mgmtObject.Dispose();
                }
            }
            
            return ret;
        }

        /// <summary>
        /// Turns off auto-unlock if it is on, then locks the volume. It returns true only when the
        /// Lock call succeeds.
        /// </summary>
        public bool LockVolumen(string driveLetter)
        {
            bool ret = false;

            var mgmtScope = new ManagementScope(@"\\.\root\CIMV2\Security\MicrosoftVolumeEncryption");
            var mgmtQuery = new SelectQuery("SELECT * FROM Win32_EncryptableVolume");
            using (var mgmtSearcher = new ManagementObjectSearcher(mgmtScope, mgmtQuery))
            using (var mgmtObjectCollection = mgmtSearcher.Get())
            {
                foreach (ManagementObject mgmtObject in mgmtObjectCollection)
                {
                    if (mgmtObject["DriveLetter"]?.ToString() == driveLetter)
                    {
                        // If reading the auto-unlock state fails, nothing is changed and the
                        // method returns false.
                        var inParam = mgmtObject.GetMethodParameters("IsAutoUnlockEnabled");
                        var outParam = mgmtObject.InvokeMethod("IsAutoUnlockEnabled", inParam, null);

                        var outRes = UInt32.Parse(outParam["ReturnValue"].ToString());
                        var enabled = Boolean.Parse(outParam["IsAutoUnlockEnabled"].ToString());

                        if (outRes == (int)BitlockerErrorCode.TPM_E_SUCCESS)
                        {
                            // When auto-unlock is already off, outRes still holds the success code
                            // from IsAutoUnlockEnabled, so the Lock step below runs.
                            if (enabled)
                            {
                                inParam = mgmtObject.GetMethodParameters("DisableAutoUnlock");
                                outRes = UInt32.Parse(mgmtObject.InvokeMethod("DisableAutoUnlock", inParam, null)["ReturnValue"].ToString());
                            }

                            // This check covers the DisableAutoUnlock result whenever that call
                            // was made. If turning off auto-unlock fails, the volume is not
                            // locked.
                            if (outRes == (int)BitlockerErrorCode.TPM_E_SUCCESS)
                            {
                                inParam = mgmtObject.GetMethodParameters("Lock");
                                outRes = UInt32.Parse(mgmtObject.InvokeMethod("Lock", inParam, null)["ReturnValue"].ToString());

                                if (outRes == (int)BitlockerErrorCode.TPM_E_SUCCESS)
                                {
                                    ret = true;
                                }
                            }
                        } 
                    }

                    mgmtObject.Dispose();
                }
            }
            
            return ret;
        }

        /// <summary>
        /// Starts encryption of the volume and returns its new numerical password, the protector ID
        /// without braces, and a passphrase. The passphrase is null on the TPM path. Which path
        /// runs depends on whether DisableAutoUnlock succeeds or reports auto-unlock as already
        /// off. Errors are logged and leave the tuple of empty strings.
        /// </summary>
        public Tuple<string, string, string> Encrypt(string driveLetter)
        {
            Tuple<string, string, string> ret = new Tuple<string, string, string>(String.Empty, String.Empty, String.Empty);

            var mgmtScope = new ManagementScope(@"\\.\root\CIMV2\Security\MicrosoftVolumeEncryption");
            var mgmtQuery = new SelectQuery("SELECT * FROM Win32_EncryptableVolume");
            using (var mgmtSearcher = new ManagementObjectSearcher(mgmtScope, mgmtQuery))
            using (var mgmtObjectCollection = mgmtSearcher.Get())
            {
                foreach (ManagementObject mgmtObject in mgmtObjectCollection)
                {
                    // Each WMI object is disposed by its using block, including when an exception
                    // was caught for it.
                    using (mgmtObject)
                    {
                        // The try sits inside the loop, so an error on the matching volume is
                        // logged and the method still returns normally.
                        try
                        {
                            if (mgmtObject["DriveLetter"]?.ToString() == driveLetter)
                            {
                                // Protectors are suspended first, so the later delete and
                                // re-protect steps act on an unprotected key.
                                var inParam = mgmtObject.GetMethodParameters("DisableKeyProtectors");
                                var outParam = mgmtObject.InvokeMethod("DisableKeyProtectors", inParam, null);
                                var outRes = UInt32.Parse(outParam["ReturnValue"].ToString());
                                if (outRes == (int)BitlockerErrorCode.TPM_E_SUCCESS)
                                {
                                    inParam = mgmtObject.GetMethodParameters("DisableAutoUnlock");
                                    outParam = mgmtObject.InvokeMethod("DisableAutoUnlock", inParam, null);
                                    outRes = UInt32.Parse(outParam["ReturnValue"].ToString());
                                    // Success or Constants.ResponseAutomaticUnlockDisabled leads
                                    // to the passphrase path. Every other code leads to the TPM
                                    // path in the else branch.
                                    if (outRes == (int)BitlockerErrorCode.TPM_E_SUCCESS || outRes == Constants.ResponseAutomaticUnlockDisabled)
                                    {
                                        inParam = mgmtObject.GetMethodParameters("DeleteKeyProtectors");
                                        outParam = mgmtObject.InvokeMethod("DeleteKeyProtectors", inParam, null);
                                        outRes = UInt32.Parse(outParam["ReturnValue"].ToString());
                                        // All existing protectors are removed before new ones are
                                        // added. Constants.ResponseWithoutTPM is accepted here
                                        // alongside the success code.
                                        if (outRes == Constants.ResponseWithoutTPM || outRes == (int)BitlockerErrorCode.TPM_E_SUCCESS)
                                        {                                                                                        
                                            // This passphrase is generated here and returned to
                                            // the caller as the third tuple item, which Listkeys
                                            // escrows to Active Directory.
                                            var pwdFixedBitlocker = TextHelper.GetRandomAlphanumericString(10, 3);                                                

                                            inParam = mgmtObject.GetMethodParameters("ProtectKeyWithPassphrase");
                                            inParam["Passphrase"] = pwdFixedBitlocker;
                                            outParam = mgmtObject.InvokeMethod("ProtectKeyWithPassphrase", inParam, null);
                                            outRes = UInt32.Parse(outParam["ReturnValue"].ToString());
                                            var id = outParam["VolumeKeyProtectorID"].ToString();

                                            if (outRes == (int)BitlockerErrorCode.TPM_E_SUCCESS)
                                            {
                                                // The external key and auto-unlock results are read
                                                // but not checked. Only the numerical-password
                                                // result below decides whether encryption starts.
                                                inParam = mgmtObject.GetMethodParameters("ProtectKeyWithExternalKey");
                                                outParam = mgmtObject.InvokeMethod("ProtectKeyWithExternalKey", inParam, null);
                                                outRes = UInt32.Parse(outParam["ReturnValue"].ToString());
                                                id = outParam["VolumeKeyProtectorID"].ToString();

                                                inParam = mgmtObject.GetMethodParameters("EnableAutoUnlock");
                                                inParam["VolumeKeyProtectorID"] = id;
                                                outParam = mgmtObject.InvokeMethod("EnableAutoUnlock", inParam, null);
                                                outRes = UInt32.Parse(outParam["ReturnValue"].ToString());

                                                // The ID of this protector replaces the earlier ones
                                                // in id, so the password read after encryption
                                                // belongs to the new numerical protector.
                                                inParam = mgmtObject.GetMethodParameters("ProtectKeyWithNumericalPassword");
                                                outParam = mgmtObject.InvokeMethod("ProtectKeyWithNumericalPassword", inParam, null);
                                                outRes = UInt32.Parse(outParam["ReturnValue"].ToString());
                                                id = outParam["VolumeKeyProtectorID"].ToString();

                                                if (outRes == (int)BitlockerErrorCode.TPM_E_SUCCESS)
                                                {
                                                    inParam = mgmtObject.GetMethodParameters("Encrypt");
                                                    outParam = mgmtObject.InvokeMethod("Encrypt", inParam, null);
                                                    outRes = UInt32.Parse(outParam["ReturnValue"].ToString());

                                                    if (outRes == (int)BitlockerErrorCode.TPM_E_SUCCESS)
                                                    {
                                                        inParam = mgmtObject.GetMethodParameters("GetKeyProtectorNumericalPassword");
                                                        inParam["VolumeKeyProtectorID"] = id;
                                                        outParam = mgmtObject.InvokeMethod("GetKeyProtectorNumericalPassword", inParam, null);
                                                        outRes = UInt32.Parse(outParam["ReturnValue"].ToString());

                                                        // A failed password read here leaves the empty tuple
                                                        // without throwing, even though encryption has
                                                        // already started.
                                                        if (outRes == (int)BitlockerErrorCode.TPM_E_SUCCESS)
                                                        {
                                                            // For example, a password "111-222-..." with ID
                                                            // "{AB}" gives ("111-222-...", "AB", passphrase).
                                                            ret = new Tuple<string, string, string>(outParam["NumericalPassword"].ToString(), id.Replace("{", "").Replace("}", ""), pwdFixedBitlocker);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        throw new Exception(String.Format("Error encrypting {0} - {1}", driveLetter, outRes));
                                                    }
                                                }
                                                else
                                                {
                                                    throw new Exception(String.Format("Error protecting with numerical password {0} - {1}", driveLetter, outRes));
                                                }
                                            }
                                            else
                                            {
                                                throw new Exception(String.Format("Error protecting with passphrase {0} - {1}", driveLetter, outRes));
                                            }
                                        }
                                        else
                                        {
                                            throw new Exception(String.Format("Error deleting keys on {0} - {1}", driveLetter, outRes));
                                        }
                                    }
                                    else
                                    {
                                        // On this path the existing protectors are kept and a TPM
                                        // protector is added. The TPM result is not checked.
                                        inParam = mgmtObject.GetMethodParameters("ProtectKeyWithTPM");
                                        outParam = mgmtObject.InvokeMethod("ProtectKeyWithTPM", inParam, null);
                                        outRes = UInt32.Parse(outParam["ReturnValue"].ToString());
                                        var id = outParam["VolumeKeyProtectorID"].ToString();

                                        inParam = mgmtObject.GetMethodParameters("ProtectKeyWithNumericalPassword");
                                        outParam = mgmtObject.InvokeMethod("ProtectKeyWithNumericalPassword", inParam, null);
                                        outRes = UInt32.Parse(outParam["ReturnValue"].ToString());
                                        id = outParam["VolumeKeyProtectorID"].ToString();

                                        if (outRes == (int)BitlockerErrorCode.TPM_E_SUCCESS)
                                        {
                                            inParam = mgmtObject.GetMethodParameters("Encrypt");
                                            outParam = mgmtObject.InvokeMethod("Encrypt", inParam, null);
                                            outRes = UInt32.Parse(outParam["ReturnValue"].ToString());
                                            // The encrypt result is saved because outRes is reused
                                            // for the EnableKeyProtectors call that follows.
                                            var encryptRes = outRes;

                                            inParam = mgmtObject.GetMethodParameters("EnableKeyProtectors");
                                            outParam = mgmtObject.InvokeMethod("EnableKeyProtectors", inParam, null);
                                            outRes = UInt32.Parse(outParam["ReturnValue"].ToString());
                                            // Protectors are enabled again even when encryption was
                                            // refused, and the refusal is then raised as an error.
                                            if (encryptRes != (int)BitlockerErrorCode.TPM_E_SUCCESS)
                                            {
                                                throw new Exception(String.Format("Error encrypting {0} - {1}", driveLetter, encryptRes));
                                            }
                                            if (outRes == (int)BitlockerErrorCode.TPM_E_SUCCESS)
                                            {
                                                inParam = mgmtObject.GetMethodParameters("GetKeyProtectorNumericalPassword");
                                                inParam["VolumeKeyProtectorID"] = id;
                                                outParam = mgmtObject.InvokeMethod("GetKeyProtectorNumericalPassword", inParam, null);
                                                outRes = UInt32.Parse(outParam["ReturnValue"].ToString());

                                                if (outRes == (int)BitlockerErrorCode.TPM_E_SUCCESS)
                                                {
                                                    // Null takes the place of a passphrase on this path.
                                                    // It becomes an empty segment in the string Listkeys
                                                    // joins.
                                                    ret = new Tuple<string, string, string>(outParam["NumericalPassword"].ToString(), id.Replace("{", "").Replace("}", ""), null);
                                                }
                                                else
                                                {
                                                    throw new Exception(String.Format("Error getting numerical password {0} - {1}", driveLetter, outRes));
                                                }

                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    throw new Exception(String.Format("Error disabling keys on {0} - {1}", driveLetter, outRes));
                                }
                            }
                        }
                        catch(Exception ex)
                        {
                            // Only the message is logged. The caller tells a failure apart by the
                            // empty strings in the returned tuple.
                            _logging.Error(ex.Message);
                        }
                        
                    }
                }
            }

            // The result is a tuple of empty strings when no volume matches the letter.
            return ret;
        }

        /// <summary>
        /// Removes auto-unlock, starts decryption, then suspends and deletes all protectors. It
        /// returns true only if every step succeeds, in that order, and false when any step fails
        /// or no volume matches.
        /// </summary>
        public bool Decrypt(string driveLetter)
        {
            var mgmtScope = new ManagementScope(@"\\.\root\CIMV2\Security\MicrosoftVolumeEncryption");
            var mgmtQuery = new SelectQuery("SELECT * FROM Win32_EncryptableVolume");
            using (var mgmtSearcher = new ManagementObjectSearcher(mgmtScope, mgmtQuery))
            using (var mgmtObjectCollection = mgmtSearcher.Get())
            {
                foreach (ManagementObject mgmtObject in mgmtObjectCollection)
                {
                    if (mgmtObject["DriveLetter"]?.ToString() == driveLetter)
                    {
                        // Constants.ResponseRequireVolumenWithOS is accepted besides success, so a
                        // volume on which this call is refused can still be decrypted.
                        var inParam = mgmtObject.GetMethodParameters("ClearAllAutoUnlockKeys");
                        var outParam = mgmtObject.InvokeMethod("ClearAllAutoUnlockKeys", inParam, null);
                        var outRes = UInt32.Parse(outParam["ReturnValue"].ToString());

                        if (outRes == (int)BitlockerErrorCode.TPM_E_SUCCESS || outRes == Constants.ResponseRequireVolumenWithOS)
                        {
                            inParam = mgmtObject.GetMethodParameters("DisableAutoUnlock");
                            outParam = mgmtObject.InvokeMethod("DisableAutoUnlock", inParam, null);
                            outRes = UInt32.Parse(outParam["ReturnValue"].ToString());
                            // Three results let decryption go ahead: success,
                            // Constants.ResponseVolumeWithOS, and
                            // Constants.ResponseAutomaticUnlockDisabled.
                            if (outRes == (int)BitlockerErrorCode.TPM_E_SUCCESS || outRes == Constants.ResponseVolumeWithOS || outRes == Constants.ResponseAutomaticUnlockDisabled)
                            {
                                inParam = mgmtObject.GetMethodParameters("Decrypt");
                                outParam = mgmtObject.InvokeMethod("Decrypt", inParam, null);
                                outRes = UInt32.Parse(outParam["ReturnValue"].ToString());
                                if (outRes == (int)BitlockerErrorCode.TPM_E_SUCCESS)
                                {
                                    inParam = mgmtObject.GetMethodParameters("DisableKeyProtectors");
                                    outParam = mgmtObject.InvokeMethod("DisableKeyProtectors", inParam, null);
                                    outRes = UInt32.Parse(outParam["ReturnValue"].ToString());
                                    if (outRes == (int)BitlockerErrorCode.TPM_E_SUCCESS)
                                    {
                                        inParam = mgmtObject.GetMethodParameters("DeleteKeyProtectors");
                                        outParam = mgmtObject.InvokeMethod("DeleteKeyProtectors", inParam, null);
                                        outRes = UInt32.Parse(outParam["ReturnValue"].ToString());
                                        if (outRes == (int)BitlockerErrorCode.TPM_E_SUCCESS)
                                        {
                                            // Returning here leaves the loop at once, so any later
                                            // volumes are not examined.
                                            return true;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    mgmtObject.Dispose();
                }
            }

            return false;
        }

        /// <summary>
        /// Unlocks the volume with a numerical recovery password. It returns true only if the call
        /// succeeds, and false when the password is refused or no volume matches.
        /// </summary>
        public bool Unlock(string driveLetter, string password)
        {
            var mgmtScope = new ManagementScope(@"\\.\root\CIMV2\Security\MicrosoftVolumeEncryption");
            var mgmtQuery = new SelectQuery("SELECT * FROM Win32_EncryptableVolume");
            using (var mgmtSearcher = new ManagementObjectSearcher(mgmtScope, mgmtQuery))
            using (var mgmtObjectCollection = mgmtSearcher.Get())
            {
                foreach (ManagementObject mgmtObject in mgmtObjectCollection)
                {
                    if (mgmtObject["DriveLetter"]?.ToString() == driveLetter)
                    {
                        var inParam = mgmtObject.GetMethodParameters("UnlockWithNumericalPassword");
                        // The password is passed exactly as given, in the same form that
                        // GetKeyProtectorNumericalPassword returns elsewhere in this class.
                        inParam["NumericalPassword"] = password;
                        var outParam = mgmtObject.InvokeMethod("UnlockWithNumericalPassword", inParam, null);

                        var outRes = UInt32.Parse(outParam["ReturnValue"].ToString());

                        if (outRes == (int)BitlockerErrorCode.TPM_E_SUCCESS)
                        {
                            return true;
                        }
                    }

                    mgmtObject.Dispose();
                }
            }

            return false;
        }

        /// <summary>
        /// Queries the Win32_Tpm class in the MicrosoftTpm namespace, not any volume. It returns
        /// true only when a TPM reports IsEnabled as true. Otherwise it clears the TPM and then
        /// enables it, and still returns false. These are the same steps as ActivateTPM.
        /// </summary>
        public bool GetVolumes()
        {
            var mgmtScope = new ManagementScope(@"\\.\root\CIMV2\Security\MicrosoftTpm");
            var mgmtQuery = new SelectQuery("SELECT * FROM Win32_Tpm");
            using (var mgmtSearcher = new ManagementObjectSearcher(mgmtScope, mgmtQuery))
            using (var mgmtObjectCollection = mgmtSearcher.Get())
            {
                foreach (ManagementObject mgmtObject in mgmtObjectCollection)
                {
                    var inParam = mgmtObject.GetMethodParameters("IsEnabled");
                    var outParam = mgmtObject.InvokeMethod("IsEnabled", inParam, null);

                    var outRes = UInt32.Parse(outParam["ReturnValue"].ToString());
                    // IsEnabled is parsed before ReturnValue is checked, so the output must be
                    // present for Boolean.Parse not to throw.
                    var enabled = Boolean.Parse(outParam["IsEnabled"].ToString());

                    if (outRes == (int)BitlockerErrorCode.TPM_E_SUCCESS)
                    {
                        if (enabled)
                        {
                            return true;
                        }

                        // Enable is attempted only after Clear succeeds. Neither result changes
                        // the return value.
                        inParam = mgmtObject.GetMethodParameters("Clear");
                        outRes = UInt32.Parse(mgmtObject.InvokeMethod("Clear", inParam, null)["ReturnValue"].ToString());

                        if (outRes == (int)BitlockerErrorCode.TPM_E_SUCCESS)
                        {
                            inParam = mgmtObject.GetMethodParameters("Enable");
                            outRes = UInt32.Parse(mgmtObject.InvokeMethod("Enable", inParam, null)["ReturnValue"].ToString());
                        }

                    }

                    mgmtObject.Dispose();
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true when GetIdentificationField succeeds on the matching volume. The field
        /// value read below is not returned.
        /// </summary>
        public bool GetIdentifierField(string driveLetter)
        {
            var mgmtScope = new ManagementScope(@"\\.\root\CIMV2\Security\MicrosoftVolumeEncryption");
            var mgmtQuery = new SelectQuery("SELECT * FROM Win32_EncryptableVolume ");
            using (var mgmtSearcher = new ManagementObjectSearcher(mgmtScope, mgmtQuery))
            using (var mgmtObjectCollection = mgmtSearcher.Get())
            {
                foreach (ManagementObject mgmtObject in mgmtObjectCollection)
                {
                    if (mgmtObject["DriveLetter"]?.ToString() == driveLetter)
                    {
                        var inParam = mgmtObject.GetMethodParameters("GetIdentificationField");
                        var outParam = mgmtObject.InvokeMethod("GetIdentificationField", inParam, null);

                        var outRes = UInt32.Parse(outParam["ReturnValue"].ToString());
                        var identificationField = outParam["IdentificationField"]?.ToString();

                        if (outRes == (int)BitlockerErrorCode.TPM_E_SUCCESS)
                        {
                            return true;
                        }
                    }

                    mgmtObject.Dispose();
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true as soon as a TPM reports itself enabled. A disabled TPM is cleared and then
        /// enabled, but the method returns false even when both calls succeed, so a caller learns
        /// the new state only on its next call.
        /// </summary>
        public bool ActivateTPM()
        {
            var mgmtScope = new ManagementScope(@"\\.\root\CIMV2\Security\MicrosoftTpm");
            var mgmtQuery = new SelectQuery("SELECT * FROM Win32_Tpm");
            using (var mgmtSearcher = new ManagementObjectSearcher(mgmtScope, mgmtQuery))
            using(var mgmtObjectCollection = mgmtSearcher.Get())
            {                
                foreach (ManagementObject mgmtObject in mgmtObjectCollection)
                {
                    var inParam = mgmtObject.GetMethodParameters("IsEnabled");
                    var outParam = mgmtObject.InvokeMethod("IsEnabled", inParam, null);

                    var outRes = UInt32.Parse(outParam["ReturnValue"].ToString());
                    var enabled = Boolean.Parse(outParam["IsEnabled"].ToString());

                    if(outRes == (int)BitlockerErrorCode.TPM_E_SUCCESS)
                    {
                        if(enabled)
                        {
                            return true;
                        }

                        inParam = mgmtObject.GetMethodParameters("Clear");
                        outRes = UInt32.Parse(mgmtObject.InvokeMethod("Clear", inParam, null)["ReturnValue"].ToString());                        

                        // Enable runs only if Clear succeeded, and its own result is read but does
                        // not affect the return value.
                        if(outRes == (int)BitlockerErrorCode.TPM_E_SUCCESS)
                        {
                            inParam = mgmtObject.GetMethodParameters("Enable");
                            outRes = UInt32.Parse(mgmtObject.InvokeMethod("Enable", inParam, null)["ReturnValue"].ToString());
                        }

                    }

                    mgmtObject.Dispose();
                }                
            }

            return false;
        }

        /// <summary>
        /// Reads the MacAddress property of each network adapter configuration. The last non-null
        /// value wins, and colons are removed, so "AA:BB" becomes "AABB". Gives an empty string if
        /// none is found.
        /// </summary>
        public string GetMACAddressWMI()
        {
            string macAddress = string.Empty;

            var mgmtScope = new ManagementScope(@"\\.\root\CIMV2");
            var mgmtQuery = new SelectQuery("SELECT * FROM Win32_NetworkAdapterConfiguration");
            using (var mgmtSearcher = new ManagementObjectSearcher(mgmtScope, mgmtQuery))
            using (var mgmtObjectCollection = mgmtSearcher.Get())
            {
                foreach (ManagementObject mgmtObject in mgmtObjectCollection)
                {
                    var mac = mgmtObject["MacAddress"];
                    if (mac != null)
                    {
                        macAddress = mac.ToString();
                    }

                    mgmtObject.Dispose();
                }
            }

            macAddress = macAddress.Replace(":", "");
            return macAddress;
        }

        /// <summary>
        /// Returns the address of the first adapter whose physical address string is not empty.
        /// PhysicalAddress.ToString writes hex digits with no separators, for example
        /// "001122AABBCC". An empty string is returned if no adapter has one.
        /// </summary>
        public string GetMACAddressNet()
        {
            System.Net.NetworkInformation.NetworkInterface[] nics = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
            string macAddress = string.Empty;

            foreach (System.Net.NetworkInformation.NetworkInterface adapter in nics)
            {
                // An adapter whose address string is empty does not stop the search, so the next
                // adapter is tried.
                if (macAddress == string.Empty)// only return MAC Address from first card  
                {
                    macAddress = adapter.GetPhysicalAddress().ToString();
                }
            }

            return macAddress;
        }

        /// <summary>
        /// Returns the local machine's host name as reported by System.Net.Dns, with no lookup of
        /// other hosts.
        /// </summary>
        public string GetHostname()
        {
            return System.Net.Dns.GetHostName();
        }
    }
}
