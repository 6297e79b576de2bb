/*
 * Reads and writes settings in the 64-bit registry view. Policy reads use
 * HKLM\SOFTWARE\Policies\Tulpep\Boardgent plus an optional subkey suffix and fall back to the
 * current user's SOFTWARE\Tulpep\Boardgent key when the read throws. LAPS reads use a fixed HKLM
 * policy key with no fallback. Both share GetPolicyValue for typed decoding, and the writers
 * create missing keys.
 */
using Microsoft.Win32;

namespace Tulpep.Boardgent.Utils
{
    public static class RegKeys
    {
        public static void SetRegistrySettingCU(string registryValueName, string registriKeyCompl, string value)
        {
            using (RegistryKey oReg = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            {
                // CreateSubKey opens or creates the key; the value is always written as a string,
                // and any exception reaches the caller.
                using (RegistryKey oKey = oReg.CreateSubKey(registriKeyCompl, RegistryKeyPermissionCheck.Default))
                {
                    oKey.SetValue(registryValueName, value, RegistryValueKind.String);
                }
            }
        }

        public static string GetRegistrySettingCU(string registryValueName, string registriKeyCompl = "SOFTWARE\\Tulpep\\Boardgent")
        {
            try
            {
                using (RegistryKey oReg = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
                {
                    using (RegistryKey oKey = oReg.OpenSubKey(registriKeyCompl, false))
                    {
                        // A missing key gives a null oKey and a missing value makes GetValueKind
                        // throw, and both land in the catch and return null. Only string values
                        // are returned, so a DWORD here also yields null.
                        if (oKey.GetValueKind(registryValueName) == RegistryValueKind.String)
                        {
                            var value = oKey.GetValue(registryValueName).ToString();
                            if (string.IsNullOrWhiteSpace(value))
                            {
                                return null;
                            }
                            return value.Trim();
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        public static object GetBoardgentRegistrySetting(string registryValueName, string registriKeyCompl = "")
        {
            try
            {
                using (RegistryKey oReg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    // The suffix must start with a backslash; for example, "\\LocalAdmin" opens
                    // the LocalAdmin subkey under Boardgent.
                    using (RegistryKey oKey = oReg.OpenSubKey($"SOFTWARE\\Policies\\Tulpep\\Boardgent{registriKeyCompl}", false))
                    {
                        return GetPolicyValue(oKey, registryValueName);
                    }
                }
            }
            catch
            {
                // Only a read that throws falls back; a present value of another kind returns null
                // without it. The fallback ignores the suffix, reads the root key, and can only
                // return a string.
                return GetRegistrySettingCU(registryValueName);
            }
        }

        public static bool SetBoardgentRegistrySetting(string registryValueName, object value, string registriKeyCompl = "")
        {
            try
            {
                using (RegistryKey oReg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    // Writing under HKLM needs administrative rights; any failure, including a
                    // denied write, returns false.
                    using (RegistryKey oKey = oReg.CreateSubKey($"SOFTWARE\\Policies\\Tulpep\\Boardgent{registriKeyCompl}"))
                    {
                        // Strings become String and ints DWord; other types use Unknown, which
                        // leaves SetValue to pick the kind from the value's runtime type.
                        var kind = RegistryValueKind.Unknown;
                        if (value is string)
                        {
                            kind = RegistryValueKind.String;
                        }
                        else if (value is int)
                        {
                            kind = RegistryValueKind.DWord;
                        }
                        oKey.SetValue(registryValueName, value, kind);
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        public static object GetLAPSRegistrySetting(string registryValueName)
        {
            try
            {
                using (RegistryKey oReg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    // There is no fallback here: a missing key or value returns null through the
                    // catch.
                    using (RegistryKey oKey = oReg.OpenSubKey("SOFTWARE\\Policies\\Microsoft Services\\AdmPwd", false))
                    {
                        return GetPolicyValue(oKey, registryValueName);
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The value as the policy readers return it: string[] for MultiString, trimmed string or
        /// null for String, int for DWord, null for other kinds.
        /// </summary>
        private static object GetPolicyValue(RegistryKey oKey, string registryValueName)
        {
            // GetValueKind throws when the value is absent, and a null oKey throws here too;
            // callers rely on catching that.
            var t = oKey.GetValueKind(registryValueName);
            if (t == RegistryValueKind.MultiString)
            {
                return oKey.GetValue(registryValueName);
            }
            else if (t == RegistryValueKind.String)
            {
                var value = oKey.GetValue(registryValueName).ToString();
                if (string.IsNullOrWhiteSpace(value))
                {
                    return null;
                }
                return value.Trim();
            }
            else if (t == RegistryValueKind.DWord)
            {
                // Returned boxed, so callers unbox it with an (int?) cast.
                return (int?)oKey.GetValue(registryValueName);
            }
            else
            {
                return null;
            }
        }
    }
}
