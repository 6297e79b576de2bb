/*
 * Gathers the names and fixed values the program shares. These include WMI namespaces, classes,
 * methods and properties for the Lenovo, HP and Dell BIOS interfaces and for BitLocker and TPM,
 * plus registry value names with their defaults, LDAP filters and file paths. Most members are
 * compile-time constants. The attribute-name properties instead read a Boardgent registry setting
 * on every access and fall back to a built-in default. The path fields are computed once, when the
 * class is first used.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace Tulpep.Boardgent.Utils
{
    public static class Constants
    {
        /// <summary>
        /// Lower-case attribute names. The name attribute is also what FilterComputersLDAP matches
        /// on.
        /// </summary>
        public const string SystemOperativeAttributeName = "operatingsystem";
        public const string ComputerNameAttributeName = "name";

        /// <summary>
        /// Standard WMI names: Manufacturer is a property of Win32_ComputerSystem, and
        /// LastBootUpTime is a property of Win32_OperatingSystem.
        /// </summary>
        public const string VendorClassName = "Win32_ComputerSystem";
        public const string OperatingSystemClassName = "Win32_OperatingSystem";
        public const string VendorObjectKey = "Manufacturer";
        public const string LastBootUpTimeKey = "LastBootUpTime";
        /// <summary>
        /// HH is the 24-hour clock, so 2 PM formats with hour 14. The pattern has no time zone and
        /// no fractions of a second, so two times within the same second give equal strings.
        /// </summary>
        public const string FormatDatetime = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// Character pools, one per character class. SpecialChar begins with a backslash and a
        /// space, so both belong to the special pool.
        /// </summary>
        public const string AlphaUppercaseChar = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        public const string AlphaLowercaseChar = "abcdefghijklmnopqrstuvwxyz";
        public const string NumericChar = "0123456789";
        /// <summary>
        /// A double quote cannot be written plainly inside a verbatim string, so it is joined in
        /// between two verbatim pieces. A concatenation of constants is still a single constant.
        /// </summary>
        public const string SpecialChar = @"\ !" + "\"" + @"#$%&'()*+,./:;<>?@[]^_{|}~";

        /// <summary>
        /// Each string has a single 1 at a different one of four positions. The order matches the
        /// four pools above: uppercase, lowercase, numeric, special.
        /// </summary>
        public const string AlphaUppercaseCharPosition = "1000";
        public const string AlphaLowercaseCharPosition = "0100";
        public const string NumericCharPosition = "0010";
        public const string SpecialCharPosition = "0001";

        public const string LastUpdateTimeStampLocal = "LastUpdateTimeStampLocal";

        public const string AgentVersionInstalled = "AgentVersionInstalled";
        public const string AgentVersionExecuted = "AgentVersionExecuted";

        //Lenovo constants
        public const string LenovoSetBiosPassword = "Lenovo_SetBiosPassword";
        /// <summary>
        /// Each Lenovo class name here has a method name of the same wording below, for example
        /// Lenovo_SetBiosSetting with SetBiosSetting.
        /// </summary>
        public const string LenovoBiosSettings = "Lenovo_BiosSetting";
        public const string LenovoSetBiosSetting = "Lenovo_SetBiosSetting";
        public const string LenovoSaveBiosSetting = "Lenovo_SaveBiosSettings";

        public const string LenovoSetBiosPasswordMethod = "SetBiosPassword";
        public const string LenovoSetBiosSettingMethod = "SetBiosSetting";
        public const string LenovoSaveBiosSettingMethod = "SaveBiosSettings";

        public const string LenovoCurrentSettingProp = "CurrentSetting";
        /// <summary>
        /// Names of Lenovo boot sequence settings. The Alt variants hold second spellings beside
        /// the primary ones.
        /// </summary>
        public const string LenovoPrimaryBootOrderProp = "Primary Boot Sequence";
        public const string LenovoAutomaticBootOrderProp = "Automatic Boot Sequence";
        public const string LenovoErrorBootOrderProp = "Error Boot Sequence";
        public const string LenovoPrimaryBootOrderAltProp = "Boot Order";
        public const string LenovoAutomaticBootOrderAltProp = "Automatic Boot Sequence";
        public const string LenovoErrorBootOrderAltProp = "Error Boot Sequence";
        /// <summary>
        /// static readonly fixes which array the field refers to, but the array's two elements can
        /// still be changed at run time.
        /// </summary>
        public static readonly string[] LenovoSuccess = { "success", "true" };

        public const string LenovoParameter = "parameter";
        public const string LenovoReturn = "return";

        public const string LenovoDisableSetting = "Disabled";

        public const string LenovoPasswordCountExceededErrorSetting = "Password Count Exceeded Error";

        /// <summary>
        /// These are filled with string.Format in placeholder order. With a and b, the password
        /// string gives pap,a,b,ascii,us;. The setting string takes three values, and the save
        /// string takes one.
        /// </summary>
        public const string LenovoChangeBiosPasswordString = "pap,{0},{1},ascii,us;";
        public const string LenovoChangeBiosSettingString = "{0},{1},{2},ascii,us;";
        public const string LenovoSaveBiosSettingString = "{0},ascii,us;";

        public const string LenovoVendor = "LENOVO";
        public const string LenovoNotSupported = "Not Supported";
        public const string LenovoInvalidParam = "Invalid Parameter";
        public const string LenovoAccessDenied = "Access Denied";
        public const string LenovoSystemBusy = "System Busy";

        /// <summary>
        /// Text marking devices left out of the Lenovo boot order. The colon at its end matches
        /// LenovoBootSeparator.
        /// </summary>
        public const string LenovoExcludedFromBiosBoot = "Excluded from boot order:";

        /// <summary>
        /// \\.\ addresses the local machine, so every WMI namespace in this class refers to this
        /// computer.
        /// </summary>
        public const string LenovoWMINamespace = @"\\.\root\wmi";
        public const char LenovoBootSeparator = ':';

        //HP constants
        public const string HPSetBiosPassword = "HP_BIOSSettingInterface";
        /// <summary>
        /// HPSetBiosPassword and HPSetBiosSetting share one WMI class name,
        /// HP_BIOSSettingInterface.
        /// </summary>
        public const string HPBiosSettings = "hp_biosSetting";
        public const string HPSetBiosSetting = "HP_BIOSSettingInterface";
        public const string HPSaveBiosSetting = "HP_SaveBiosSettings";
        public const string HPGetBiosSetting = "HP_BIOSEnumeration";

        public const string HPSetBiosSettingMethod = "SetBIOSSetting";
        public const string HPSaveBiosSettingMethod = "SaveBiosSettings";
        public const string HPSetBiosPasswordSubMethod = "Setup Password";

        public const string HPNameSettingProp = "Name";
        public const string HPValueSettingProp = "Value";
        public const string HPCurrentValueSettingProp = "CurrentValue";
        public const string HPEFIBootOrderProp = "EFI Boot Order";
        public const string HPLegacyAutomaticBootOrderProp = "Legacy Boot Order";
        public const string HPEFIBootOrderAltProp = "Boot Order";
        public const string HPLegacyAutomaticBootOrderAltProp = "Controller Order";
        /// <summary>
        /// HP results are numeric text. HPSuccess holds "0" and HPNotValidAnswer holds "1".
        /// HPAccessDenied and HPInvalidParam are also numeric codes kept as strings, while
        /// HPNotSupported and HPSystemBusy are words.
        /// </summary>
        public static readonly string[] HPSuccess = { "0" };
        public static readonly string[] HPNotValidAnswer = { "1" };

        public const string HPVendor = "HP";
        public const string HPVendor2 = "HEWLETT-PACKARD";
        public const string HPAccessDenied = "6";
        public const string HPNotSupported = "Not Supported";
        public const string HPInvalidParam = "5";
        public const string HPSystemBusy = "System Busy";

        /// <summary>
        /// Begins with a space, so it is the text " Disabled" and not "Disabled".
        /// </summary>
        public const string HPExcludedFromBiosBoot = " Disabled";

        public const string HPEncodingKBD = "kbd";
        public const string HPEncodingUTF16 = "utf-16";

        /// <summary>
        /// The tag format puts a value after a tag: string.Format with utf-16 and x gives
        /// &lt;utf-16/&gt;x. HPChangeBiosSettingString always writes a fixed utf-16 tag before its
        /// third value.
        /// </summary>
        public const string HPChangeBiosPasswordString = "<{0}/>{1}";
        public const string HPChangeBiosSettingString = "{0},{1}, <utf-16/> {2}";
        public const string HPSaveBiosSettingString = "<{0}/>{1}";

        public const string HPReturn = "Return";
        public const string HPParameterPassword = "Password";
        public const string HPParameterValue = "Value";
        public const string HPParameterName = "Name";
        public const string HPParameterEncoding = "SupportedEncoding";

        /// <summary>
        /// HP BIOS classes live in their own WMI namespace, separate from the Lenovo and Dell ones.
        /// </summary>
        public const string HPWMINamespace = @"\\.\root\hp\instrumentedBIOS";
        public const char HPBootSeparator = ',';

        //Dell constants
        public const string DellVendor = "DELL INC.";
        /// <summary>
        /// Dell class names in DellWMINamespace. The service class carries both the password method
        /// SetBIOSAttributes and the boot method ChangeBootOrder.
        /// </summary>
        public const string DellSetBiosPassword = "DCIM_BIOSService";
        public const string DellBiosSettings = "DCIM_BootConfigSetting";
        public const string DellGetBoot = "DCIM_BootSourceSetting";
        public const string DellGetBootOrder = "DCIM_OrderedComponent";

        public const string DellSetBiosSettingMethod = "ChangeBootOrder";
        public const string DellSaveBiosSettingMethod = "";
        public const string DellSetBiosPasswordMethod = "SetBIOSAttributes";
        public const string DellSaveBiosPasswordMethod = "";
        public const string DellSetBiosPasswordSubMethod = "AdminPwd";
        public const string DellReturn = "SetResult";
        public const string DellOperationReturn = "ReturnValue";

        /// <summary>
        /// Dell method parameters pass the current password as AuthorizationToken, with
        /// AttributeName and AttributeValue as a name and value pair.
        /// </summary>
        public const string DellParameterPassword = "AuthorizationToken";
        public const string DellParameterValue = "AttributeValue";
        public const string DellParameterName = "AttributeName";
        public const string DellParameterBoot = "source";
        public const string DellBootProp = "ElementName";
        public const string DellBootSequenceProp = "InstanceID";
        public static readonly string[] DellSuccess = { "0" };
        /// <summary>
        /// Boot positions as zero-based text: "0" for first, "1" for second, "2" for third.
        /// </summary>
        public const string DellBootFirstProp = "0";
        public const string DellBootSecondProp = "1";
        public const string DellBootthirdProp = "2";

        public const string DellBootOrder1Regname = "BootOrderDell1";
        public const string DellBootOrder2Regname = "BootOrderDell1";
        public const string DellBootOrder3Regname = "BootOrderDell1";
        /// <summary>
        /// Dell boot entries have two separators, a dash and a colon, listed as the main and the
        /// alternate.
        /// </summary>
        public const char DellBootSeparator = '-';
        public const char DellBootSeparatorAlt = ':';

        /// <summary>
        /// With a and b these formats give &lt;a&gt; &lt;b&gt;. Both Dell format strings have the
        /// same layout.
        /// </summary>
        public const string DellChangeBiosPasswordString = "<{0}> <{1}>";
        public const string DellSetSettingsString = "<{0}> <{1}>";
        public const string DellWMINamespace = @"\\.\root\DCIM\SYSMAN";

        //Common constants
        public const string ExcludedFromBoot = "Excluded-";
        public const string ErrorPassword = "Invalid bios password, ";
        public const string ErrorBiosSetting = "";
        public const string ErrorNoSetting = "";

        /// <summary>
        /// Ends with a space so a class name can be appended directly: SelectAll + VolumeClass
        /// gives SELECT * FROM Win32_Volume.
        /// </summary>
        public const string SelectAll = "SELECT * FROM ";

        /// <summary>
        /// Group policy results for the computer, read through WMI from RSOP_RegistryPolicySetting.
        /// The three Prop constants name its Name, Value and ValueType properties.
        /// </summary>
        public const string GPONamespace = @"\\.\root\RSOP\computer";
        public const string RSOPClass = "RSOP_RegistryPolicySetting";
        public const string RSOPNameProp = "Name";
        public const string RSOPValueProp = "Value";
        public const string RSOPValueTypeProp = "ValueType";

        /// <summary>
        /// Subkey names begin with a backslash so they can be appended to a parent key path.
        /// </summary>
        public const string BiosRegKey = @"\Bios";
        public const string LocalAdminRegKey = @"\LocalAdmin";

        /// <summary>
        /// Registry names of the three enable switches for local admin, BIOS admin and BitLocker.
        /// Their declared defaults are all 0.
        /// </summary>
        public const string EnableLocalAdminRegname = "AdmUserPwdEnabled";
        public const string EnableBiosAdminRegname = "BiosAdmPwdEnabled";
        public const string EnableBitlockerAdminRegname = "BitlockerEnabled";
        public const int EnableLocalAdminDefaultValue = 0;
        public const int EnableBiosAdminDefaultValue = 0;
        public const int EnableBitlockerAdminDefaultValue = 0;

        public const string AdminPwdLastResultTimeStampLocal = "PasswordLastResultTimeStampLocal";

        public const string PasswordComplexityRegname = "PasswordComplexity";
        public const string PasswordLengthRegname = "PasswordLength";
        public const string PasswordAgeDaysRegname = "PasswordAgeDays";
        public const string PasswordSettingsRegname = "PasswordSettings";
        /// <summary>
        /// Declared defaults for the password policy values named above: complexity 3, length 10
        /// and age 15 days. The settings default is the text "0", not a number.
        /// </summary>
        public const int PasswordComplexityDefaultValue = 3;
        public const int PasswordLengthDefaultValue = 10;
        public const int PasswordAgeDaysDefaultValue = 15;
        public const string PasswordSettingsDefaultValue = "0";

        public const string BiosPwdLastResultTimeStampLocal = "PasswordLastResultTimeStampLocal";
        public const string BiosOrderLastResultTimeStampLocal = "OrderLastResultTimeStampLocal";

        public const string LastValidationTimeStampLocal = "LastValidationTimeStampLocal";
        public const string LastValidationResultLocal = "LastValidationResultLocal";

        public const string DevicesExcludedFromBiosManagement = "DevicesExcludedFromBiosManagement";

        public const string ProxyServerRegname = "AutoUpdateProxy";

        public const string AdminAccountNameRegname = "AdminAccountName";
        /// <summary>
        /// The default account name is the string "0", not an integer.
        /// </summary>
        public const string AdminAccountNameDefaultValue = "0";

        public const string UserNameRegname = "UserName";
        /// <summary>
        /// A string constant may be null. The same holds for the List constant below, because null
        /// is the only constant value a reference type other than string can take.
        /// </summary>
        public const string UserNameDefaultValue = null;

        /// <summary>
        /// Port 636 is the standard LDAP over TLS port. The leading colon lets it be appended to a
        /// host name, as in dc:636.
        /// </summary>
        public const string LdapSecurePort = ":636";

        public const string ManageBootRegname = "ManageBiosAndUEFI";
        public const int ManageBootDefaultValue = 0;

        public const string BootValueRegname = "BiosBootValue";
        public const string BootValueDefaultValue = null;

        /// <summary>
        /// Registry names for three Lenovo and two HP boot order positions.
        /// </summary>
        public const string BootOrderLenovo1Regname = "BootOrderLenovo1";
        public const string BootOrderLenovo2Regname = "BootOrderLenovo2";
        public const string BootOrderLenovo3Regname = "BootOrderLenovo3";
        public const List<string> BootOrderDefaultValue = null;

        public const string BootOrderHP1Regname = "BootOrderHP1";
        public const string BootOrderHP2Regname = "BootOrderHP2";

        /// <summary>
        /// Every get calls the registry again, so a changed setting takes effect on the next read.
        /// A null, empty or whitespace-only value falls back to the default; for example, a stored
        /// value of three spaces yields boardgentBiosAdmPwdExpirationTime.
        /// </summary>
        public static string TimestampAttributeName
        {
            get
            {
                string timeStampAttributeName = (string) RegKeys.GetBoardgentRegistrySetting(AttributeBiosExpirationDateRegname, "");
                if (!string.IsNullOrWhiteSpace(timeStampAttributeName))
                    return timeStampAttributeName;
                return AttributeBiosExpirationDateDefault;
            }
        }

        /// <summary>
        /// Same lookup, keyed by PasswordAttributeName, with the default boardgentBiosAdmPwd.
        /// </summary>
        public static string PasswordAttributeName
        {
            get
            {
                string PasswordAttributeName = (string) RegKeys.GetBoardgentRegistrySetting(AttributeBiosPasswordRegname, "");
                if (!string.IsNullOrWhiteSpace(PasswordAttributeName))
                    return PasswordAttributeName;
                return AttributeBiosPasswordDefault;
            }
        }

        public static string SettingsAttributeName
        {
            get
            {
                string SettingsAttributeName = (string) RegKeys.GetBoardgentRegistrySetting(AttributeBiosSettingsRegname, "");
                if (!string.IsNullOrWhiteSpace(SettingsAttributeName))
                    return SettingsAttributeName;
                return AttributeBiosSettingsDefault;
            }
        }

        /// <summary>
        /// Same lookup, keyed by BiosPasswordHistoryAttributeName, with
        /// AttributeBiosPasswordHistoryDefault as the fallback.
        /// </summary>
        public static string BiosPasswordHistoryAttributeName
        {
            get
            {
                string PasswordHistoryAttributeName = (string) RegKeys.GetBoardgentRegistrySetting(AttributeBiosPasswordHistoryRegname, "");
                if (!string.IsNullOrWhiteSpace(PasswordHistoryAttributeName))
                    return PasswordHistoryAttributeName;
                return AttributeBiosPasswordHistoryDefault;
            }
        }

        /// <summary>
        /// A fixed value with no registry lookup, unlike the properties around it.
        /// </summary>
        public static string CommonNameName
        {
            get
            {
                return "cn";
            }
        }

        /// <summary>
        /// The user-account pair of properties reads UserTimestampAttributeName and
        /// UserPasswordAttributeName. Their defaults are the boardgentWindowsAdmPwd names.
        /// </summary>
        public static string UserTimestampAttributeName
        {
            get
            {
                string timeStampAttributeName = (string) RegKeys.GetBoardgentRegistrySetting(AttributeAccountExpirationDateRegname, "");
                if (!string.IsNullOrWhiteSpace(timeStampAttributeName))
                    return timeStampAttributeName;
                return AttributeAccountExpirationDateDefault;
            }
        }

        public static string UserPasswordAttributeName
        {
            get
            {
                string PasswordAttributeName = (string) RegKeys.GetBoardgentRegistrySetting(AttributeAccountPasswordRegname, "");
                if (!string.IsNullOrWhiteSpace(PasswordAttributeName))
                    return PasswordAttributeName;
                return AttributeAccountPasswordDefault;
            }
        }

        /// <summary>
        /// The registry value BitlockerAttributeName overrides the default KeyPackage.
        /// </summary>
        public static string BitlockerAttributeName
        {
            get
            {
                string PasswordAttributeName = (string)RegKeys.GetBoardgentRegistrySetting(AttributeBitlockerKeyRegname, "");
                if (!string.IsNullOrWhiteSpace(PasswordAttributeName))
                    return PasswordAttributeName;
                return AttributeBitlockerKeyPackageDefault;
            }
        }

        /// <summary>
        /// These fall back to msFVE-RecoveryGuid and msFVE-RecoveryPassword, the Active Directory
        /// attribute names that hold BitLocker recovery information.
        /// </summary>
        public static string RecoveryGuid
        {
            get
            {
                string PasswordAttributeName = (string)RegKeys.GetBoardgentRegistrySetting(AttributeBitlockerRecoveryGuidRegname, "");
                if (!string.IsNullOrWhiteSpace(PasswordAttributeName))
                    return PasswordAttributeName;
                return AttributeBitlockerRecoveryGuidDefault;
            }
        }

        public static string RecoveryPassword
        {
            get
            {
                string PasswordAttributeName = (string)RegKeys.GetBoardgentRegistrySetting(AttributeBitlockerRecoveryPasswordRegname, "");
                if (!string.IsNullOrWhiteSpace(PasswordAttributeName))
                    return PasswordAttributeName;
                return AttributeBitlockerRecoveryPasswordDefault;
            }
        }

        /// <summary>
        /// Registry value names looked up by the properties above. Constants can be used before the
        /// line that declares them.
        /// </summary>
        public const string AttributeBiosPasswordRegname = "PasswordAttributeName";
        public const string AttributeBiosExpirationDateRegname = "TimestampAttributeName";
        public const string AttributeBiosSettingsRegname = "SettingsAttributeName";
        public const string AttributeAccountPasswordRegname = "UserPasswordAttributeName";
        public const string AttributeAccountExpirationDateRegname = "UserTimestampAttributeName";
        public const string AttributeBitlockerRecoveryGuidRegname = "RecoveryGuid";
        public const string AttributeBitlockerRecoveryPasswordRegname = "RecoveryPassword";
        public const string AttributeBitlockerKeyRegname = "BitlockerAttributeName";

        /// <summary>
        /// Registry value names for a default BIOS password, one general and one each for Dell,
        /// Lenovo and HP.
        /// </summary>
        public const string AttributeBiosPasswordDefaultRegname = "PasswordByDefault";
        public const string AttributeBiosPasswordDefaultDellRegname = "PasswordComputerBIOSDell";
        public const string AttributeBiosPasswordDefaultLenovoRegname = "PasswordComputerBIOSLenovo";
        public const string AttributeBiosPasswordDefaultHPRegname = "PasswordComputerBIOSHp";
        public const string AttributeBiosPasswordHistoryRegname = "BiosPasswordHistoryAttributeName";


        public const string AdminConsoleUseDefaultsRegname = "AdminConsoleUseDefaults";
        /// <summary>
        /// A registry path relative to a hive, with no hive name in it.
        /// </summary>
        public const string AttributesRegKeyCU = @"SOFTWARE\Tulpep\Boardgent";

        public const string AttributeBiosPasswordDefault = "boardgentBiosAdmPwd";
        public const string AttributeBiosExpirationDateDefault = "boardgentBiosAdmPwdExpirationTime";
        public const string AttributeBiosSettingsDefault = "boardgentSettings";
        public const string AttributeAccountPasswordDefault = "boardgentWindowsAdmPwd";
        public const string AttributeAccountExpirationDateDefault = "boardgentWindowsAdmPwdExpirationTime";
        public const string AttributeBitlockerRecoveryGuidDefault = "msFVE-RecoveryGuid";
        public const string AttributeBitlockerRecoveryPasswordDefault = "msFVE-RecoveryPassword";
        public const string AttributeBitlockerKeyPackageDefault = "KeyPackage";
        public const string AttributeBitlockerVolumeGUIDDefault = "VolumeGUI";
        public const string AttributeBitlockerRecoveryInformationDefault = "RecoveryInformation";
        public const string AttributeBiosPasswordHistoryDefault = "";

        public const int RetiresToReportAD = 5;
        public const int TimeToSleep = 15000;

        /// <summary>
        /// Filled with string.Format. For example, FilterComputersLDAP with PC01 gives
        /// (&amp;(objectCategory=computer)(name=PC01)). FilterComputersDeletedLDAP appends $ to the
        /// name, as computer account sAMAccountName values end with $.
        /// </summary>
        public const string FilterComputersLDAP = "(&(objectCategory=computer)(name={0}))";
        public const string FilterAllComputersLDAP = "(objectClass=computer)";
        public const string FilterComputersDeletedLDAP = "(&(isDeleted = TRUE)(samaccountname ={0}$))";
        public const string FilterGroupsLDAP = "(&(objectCategory=group)(name={0}))";
        public const string FilterOULDAP = "(&(objectCategory=organizationalUnit)(ou={0}))";
        public const string FilterClassNameLDAP = "(&(objectCategory=classSchema)(cn={0}))";
        public const string FilterAttributeNameLDAP = "(&(objectCategory=attributeSchema)(cn={0}))";
        public const string ComputerClassName = "computer";

        /// <summary>
        /// S-1-5-10 is the well-known SID of the SELF principal.
        /// </summary>
        public const string SelfSID = @"S-1-5-10";

        public const string DIAGNOSTICS_MODE = "DEBUG";
        public const string RELEASE_MODE = "Release";

        /// <summary>
        /// Static field initializers run in the order they are written. These base folders must
        /// stay above the paths built from them; otherwise those paths would combine a null and
        /// Path.Combine would throw.
        /// </summary>
        public static string ServiceInstallPath = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles), @"Tulpep\Boardgent");
        public static string VtulServiceInstallPath = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles), @"Tulpep\Vtul");
        public static string ServiceDownloadPath = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Boardgent");

        /// <summary>
        /// Public static fields that are not readonly, so any code can reassign them after startup.
        /// </summary>
        public static string AgentInstallPath = Path.Combine(ServiceInstallPath, "BoardgentAgent.exe");
        public static string AgentUpdateTempPath = Path.Combine(ServiceDownloadPath, "BoardgentAgent.exe.temp");
        public static string AgentInstallOldTempPath = Path.Combine(ServiceInstallPath, "BoardgentAgentOld.exe.temp");
        public static string ServicePath = Path.Combine(ServiceInstallPath, "BoardgentService.exe");
        public static string ServiceTempPath = Path.Combine(ServiceInstallPath, "BoardgentService.exe.temp");
        public static string ServiceXMLPath = Path.Combine(ServiceInstallPath, "BoardgentService.xml");
        public static string ServiceLogsPath = Path.Combine(ServiceInstallPath, "logs");
        public static string VtulServiceLogsPath = Path.Combine(VtulServiceInstallPath, "logs");
        /// <summary>
        /// The cloud agent goes into the per-user download folder, not the Program Files install
        /// folder.
        /// </summary>
        public static string CloudAgentDownloadPath = Path.Combine(ServiceDownloadPath, "BoardgentAgentCloud.exe");

        public static string BoardegentCloudResponse = "BG_EXECUTION_RESPONSE:";

        /// <summary>
        /// Standard Windows namespaces for BitLocker volumes and TPM. The general WMI namespace is
        /// root\CIMV2.
        /// </summary>
        public const string WMIVolumesNamespace = @"\\.\root\CIMV2\Security\MicrosoftVolumeEncryption";
        public const string WMITpmNamespace = @"\\.\root\CIMV2\Security\MicrosoftTpm";
        public const string WMINamespace = @"\\.\root\CIMV2";

        public const string TPMClass = "Win32_Tpm";
        public const string VolumeClass = "Win32_Volume";
        public const string BitlockerVolumesClass = "Win32_EncryptableVolume";
        public const string NetworkAdapterClass = "Win32_NetworkAdapterConfiguration";

        /// <summary>
        /// Method names of Win32_EncryptableVolume for key protectors, external key files,
        /// encryption, locking and auto-unlock.
        /// </summary>
        public const string ProtectKeyWithExternalKeyMethod = "ProtectKeyWithExternalKey";
        public const string ProtectKeyWithPassphraseMethod = "ProtectKeyWithPassphrase";
        public const string ProtectKeyWithTPMMethod = "ProtectKeyWithTPM";
        public const string ProtectKeyWithNumericalPasswordMethod = "ProtectKeyWithNumericalPassword";
        public const string SaveExternalKeyToFileMethod = "SaveExternalKeyToFile";
        public const string GetKeyProtectorExternalKeyMethod = "GetKeyProtectorExternalKey";
        public const string GetExternalKeyFileNameMethod = "GetExternalKeyFileName";
        public const string GetExternalKeyFromFileMethod = "GetExternalKeyFromFile";
        public const string GetKeyProtectorsMethod = "GetKeyProtectors";
        public const string GetKeyProtectorTypeMethod = "GetKeyProtectorType";
        public const string GetKeyProtectorNumericalPasswordMethod = "GetKeyProtectorNumericalPassword";
        public const string GetConversionStatusMethod = "GetConversionStatus";
        public const string GetLockStatusMethod = "GetLockStatus";
        public const string EnableAutoUnlockMethod = "EnableAutoUnlock";
        public const string LockMethod = "Lock";
        public const string EncryptMethod = "Encrypt";
        public const string DecryptMethod = "Decrypt";
        public const string DisableAutoUnlockMethod = "DisableAutoUnlock";
        public const string IsAutoUnlockEnabledMethod = "IsAutoUnlockEnabled";
        public const string DisableKeyProtectorsMethod = "DisableKeyProtectors";
        public const string DeleteKeyProtectorsMethod = "DeleteKeyProtectors";
        public const string UnlockWithNumericalPasswordMethod = "UnlockWithNumericalPassword";
        public const string ClearAllAutoUnlockKeysMethod = "ClearAllAutoUnlockKeys";
        public const string EnableKeyProtectorsMethod = "EnableKeyProtectors";

        /// <summary>
        /// Property and parameter names read from or passed to those volume methods. These include
        /// ReturnValue, the result code of each WMI method call.
        /// </summary>
        public const string DriverLetterProp = "DriveLetter";
        public const string VolumeKeyProtectorIDProp = "VolumeKeyProtectorID";
        public const string ExternalKeyProp = "ExternalKey";
        public const string ReturnValueProp = "ReturnValue";
        public const string PassphraseProp = "Passphrase";
        public const string PathProp = "Path";
        public const string FileNameProp = "FileName";
        public const string PathWithFileNameProp = "PathWithFileName";
        public const string NumericalPasswordProp = "NumericalPassword";
        public const string KeyProtectorTypeProp = "KeyProtectorType";
        public const string IsAutoUnlockEnabledProp = "IsAutoUnlockEnabled";
        public const string ConversionStatusProp = "ConversionStatus";
        public const string EncryptionPercentageProp = "EncryptionPercentage";
        public const string EncryptionFlagsProp = "EncryptionFlags";
        public const string WipingStatusProp = "WipingStatus";
        public const string WipingPercentageProp = "WipingPercentage";
        public const string PrecisionFactorProp = "PrecisionFactor";
        public const string LockStatusProp = "LockStatus";
        public const string MacAddressProp = "MacAddress";

        /// <summary>
        /// Method and property names of Win32_Tpm.
        /// </summary>
        public const string IsEnabledMethod = "IsEnabled";
        public const string EnableMethod = "Enable";
        public const string TakeOwnershipMethod = "TakeOwnership";
        public const string IsActivatedMethod = "IsActivated";
        public const string ClearMethod = "Clear";

        public const string IsActivatedProp = "IsActivated";
        public const string IsEnabledProp = "IsEnabled";
        public const string OwnerAuthProp = "OwnerAuth";
        public const string DriveTypeProp = "DriveType";

        /// <summary>
        /// ResponseOk is 0. Every other code here is larger than int.MaxValue, which is why these
        /// constants are uint rather than int.
        /// </summary>
        public const uint ResponseOk = 0;
        public const uint ResponseVolumeLocked = 2150694912;
        public const uint ResponseVolumeWithoutOS = 2150694947;
        public const uint ResponseTPMNotEnabled = 2150694936;
        public const uint ResponseVolumeWithOS = 2150694937;
        public const uint ResponseAutomaticUnlockDisabled = 2150694935;
        public const uint ResponseRequireVolumenWithOS = 2150694952;
        public const uint ResponseWithoutTPM = 2150121487;
        public const uint ResponseWithoutBitloker = 2150694920;
    }
}
