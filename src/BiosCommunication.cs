/*
 * Manages firmware settings over WMI for three vendor families. The constructor reads the current
 * vendor once and fills the shared static fields with that vendor's namespace, class names, method
 * names, parameter names, format strings and success codes; every later method builds its queries
 * and calls from those fields. CheckPasswordIsValid tests the password held in Active Directory
 * (or a registry default) against the firmware, ModifyBiosPassword rotates it, and
 * ModifyBiosBootOrder reorders the boot lists to follow registry preferences. Each of the three is
 * gated by registry flags and by timestamps kept both in the registry and in the settings JSON
 * stored in AD, and each writes its outcome back to AD with bounded retries. GetBootOrders reads
 * the current boot lists and ChangeBiosSetting and ChangeBiosPassword write them, so the
 * constructor must have run before any of these.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Management;
using System.Threading;
using Tulpep.Boardgent.Utils.Entities;
using Newtonsoft.Json;

namespace Tulpep.Boardgent.Utils
{
    /// <summary>
    /// All vendor configuration sits in static fields that the constructor overwrites, so every
    /// instance in the process shares the settings of the most recently constructed one; only the
    /// three collaborators are per instance.
    /// </summary>
    public class BiosCommunication
    {
        /// <summary>
        /// Raw vendor string from BiosUtils; the switches compare it through ToUpper, and the
        /// constructor's default branch blanks it for unrecognised vendors so that those switches
        /// fall to their default and throw "Invalid vendor".
        /// </summary>
        private static string Vendor = string.Empty;
        /// <summary>
        /// Checked first by CheckPasswordIsValid, ModifyBiosPassword and ModifyBiosBootOrder; the
        /// constructor sets it to true only in the three recognised vendor branches.
        /// </summary>
        private static bool VendorSupported = false;

        /// <summary>
        /// WMI namespace path for every ManagementScope this class creates; the doubled backslashes
        /// in the literals produce paths such as \\.\root\wmi on the local machine.
        /// </summary>
        private static string NameSpace = string.Empty;

        /// <summary>
        /// Class names interpolated into "SELECT * FROM ..." queries; one class can fill several
        /// roles, as with the instrumentedBIOS vendor, whose password table and set-setting table
        /// are the same class.
        /// </summary>
        private static string SetSettingsQueryTable = string.Empty;
        private static string GetSettingsQueryTable = string.Empty;
        private static string SaveQueryTable = string.Empty;
        private static string PasswordQueryTable = string.Empty;

        private static string BiosPasswordMethod = string.Empty;
        private static string BiosPasswordAction = string.Empty;
        private static string BiosPasswordExecute = string.Empty;
        /// <summary>
        /// Accepted return codes; text answers are lowercased before the membership check, so text
        /// entries match only when they are stored in lowercase.
        /// </summary>
        private static string[] BiosSuccessStatus = new string[] { };
        /// <summary>
        /// Return codes meaning the firmware refused the setting itself rather than the password;
        /// only the instrumentedBIOS vendor fills this list, and TestBiosPassword moves on to the
        /// next setting when it sees one.
        /// </summary>
        private static string[] BiosNotValidStatus = new string[] { };

        private static string BiosSetSettingsMethod = string.Empty;
        private static string BiosSetSettingsAction = string.Empty;

        private static string GetEnumerationQueryTable = string.Empty;
        private static string BiosGetSettingsAction = string.Empty;

        private static string BiosSaveSettingsMethod = string.Empty;
        private static string BiosSaveSettingsAction = string.Empty;

        /// <summary>
        /// Property that holds the setting name: for the root\wmi vendor it holds the whole
        /// "name,value" text that GetBootOrders splits, while the other two vendors read the value
        /// from BiosValueSettingProp.
        /// </summary>
        private static string BiosCurrentSettingProp = string.Empty;
        private static string BiosValueSettingProp = string.Empty;
        /// <summary>
        /// Names GetBootOrders uses to pick the three boot lists out of the settings; each also has
        /// an alternate name that is checked, and for the root\wmi vendor both are matched by
        /// prefix.
        /// </summary>
        private static string BiosPrimaryBootOrderProp = string.Empty;
        private static string BiosPrimaryBootOrderAltProp = string.Empty;
        private static string BiosSecondBootOrderProp = string.Empty;
        private static string BiosSecondBootOrderAltProp = string.Empty;
        private static string BiosThirdBootOrderProp = string.Empty;
        private static string BiosThirdBootOrderAltProp = string.Empty;

        /// <summary>
        /// WMI method parameter names filled per vendor; a parameter left empty here is read only
        /// by branches that belong to a vendor which sets it.
        /// </summary>
        private static string BiosPasswordSubMethod = string.Empty;
        private static string BiosReturnParameter = string.Empty;
        private static string BiosOperationReturnParameter = string.Empty;
        private static string BiosPasswordParameter = string.Empty;
        private static string BiosBootParameter = string.Empty;
        private static string BiosNameParameter = string.Empty;
        private static string BiosValueParameter = string.Empty;
        private static string BiosCurrentValueParameter = string.Empty;

        /// <summary>
        /// Setting names ChangeBiosSetting writes for lists 0, 1 and 2; ModifyBiosBootOrder retries
        /// under the matching alternate name only when it differs from the primary one.
        /// </summary>
        private static string BiosPrimarySetBootProp = string.Empty;
        private static string BiosSecondSetBootProp = string.Empty;
        private static string BiosThirdSetBootProp = string.Empty;

        private static string BiosPrimarySetBootAltProp = string.Empty;
        private static string BiosSecondSetBootAltProp = string.Empty;
        private static string BiosThirdSetBootAltProp = string.Empty;

        /// <summary>
        /// Joins and splits the items of a boot list; the alternate separator splits the fields
        /// inside a DCIM item such as "name-order-index".
        /// </summary>
        private static char BiosBootSeparator = ' ';
        private static char BiosBootSeparatorAlt = ' ';
        /// <summary>
        /// Marker for devices left out of the order: the root\wmi vendor wraps excluded devices as
        /// ";[" + marker + devices + "]", while the instrumentedBIOS vendor appends the marker to
        /// each excluded device name.
        /// </summary>
        private static string BiosExcludeFromBoot = string.Empty;

        /// <summary>
        /// Registry value names holding the preferred order for boot lists 0, 1 and 2, which
        /// ModifyBiosBootOrder reads as string arrays.
        /// </summary>
        private static string BiosBootOrderRegname1 = string.Empty;
        private static string BiosBootOrderRegname2 = string.Empty;
        private static string BiosBootOrderRegname3 = string.Empty;

        private Logging _logging;
        private ActiveDirectoryUtils _activeDirectoryUtils;
        private BiosUtils _biosUtils;

        public BiosCommunication(Logging logging, ActiveDirectoryUtils activeDirectoryUtils, BiosUtils biosUtils)
        {
            this._logging = logging;
            this._activeDirectoryUtils = activeDirectoryUtils;
            this._biosUtils = biosUtils;

            // The vendor is read once per construction; the switch uppercases it so the casing
            // BiosUtils returns does not matter, but the stored Vendor keeps its original casing.
            Vendor = _biosUtils.GetCurrentVendor();

            switch (Vendor.ToUpper())
            {
                // root\wmi vendor: settings are read and written as comma-separated text, and a
                // separate save call commits each change.
                case "LENOVO":
                    VendorSupported = true;

                    NameSpace = "\\\\.\\root\\wmi";

                    // Bios General Stuff
                    SetSettingsQueryTable = "Lenovo_SetBiosSetting";
                    GetSettingsQueryTable = "Lenovo_BiosSetting";
                    SaveQueryTable = "Lenovo_SaveBiosSettings";
                    PasswordQueryTable = "Lenovo_SetBiosPassword";

                    // Bios Password
                    BiosPasswordMethod = "SetBiosPassword";
                    // ChangeBiosPassword fills this with the old password and then the new one;
                    // old "abc" and new "xyz" give "pap,abc,xyz,ascii,us;".
                    BiosPasswordAction = "pap,{0},{1},ascii,us;";

                    // Bios Set Settings
                    BiosSetSettingsMethod = "SetBiosSetting";
                    // Filled as setting, value, password: setting "Boot Order", value "A:B" and
                    // password "pw" give "Boot Order,A:B,pw,ascii,us;". TestBiosPassword uses the
                    // same format to write a setting as a password probe.
                    BiosSetSettingsAction = "{0},{1},{2},ascii,us;";

                    // Bios Save Settings
                    BiosSaveSettingsMethod = "SaveBiosSettings";
                    // The save call takes only the password, so "pw" becomes "pw,ascii,us;";
                    // ChangeBiosSetting and TestBiosPassword take its return value as the final
                    // verdict.
                    BiosSaveSettingsAction = "{0},ascii,us;";

                    // Bios Check Settings
                    BiosCurrentSettingProp = "CurrentSetting";

                    //Bios desired order in Get
                    BiosPrimaryBootOrderProp = "Primary Boot Sequence";
                    // The second and third lists have the same primary and alternate names, so
                    // only the primary list can fall back to a different name.
                    BiosSecondBootOrderProp = "Automatic Boot Sequence";
                    BiosThirdBootOrderProp = "Error Boot Sequence";

                    BiosPrimaryBootOrderAltProp = "Boot Order";
                    BiosSecondBootOrderAltProp = "Automatic Boot Sequence";
                    BiosThirdBootOrderAltProp = "Error Boot Sequence";

                    // Bios result
                    BiosSuccessStatus = Constants.LenovoSuccess;

                    // Bios General parameters
                    BiosOperationReturnParameter = "return";
                    BiosPasswordParameter = "parameter";

                    // Items in this vendor's boot list value are separated by ':', and the
                    // exclusion marker also ends in ':', so the excluded devices can follow it
                    // directly.
                    BiosBootSeparator = ':';
                    BiosExcludeFromBoot = "Excluded from boot order:";

                    BiosBootOrderRegname1 = "BootOrderLenovo1";
                    BiosBootOrderRegname2 = "BootOrderLenovo2";
                    BiosBootOrderRegname3 = "BootOrderLenovo3";

                    BiosPrimarySetBootProp = "Primary Boot Sequence";
                    BiosSecondSetBootProp = "Automatic Boot Sequence";
                    BiosThirdSetBootProp = "Error Boot Sequence";

                    BiosPrimarySetBootAltProp = "Boot Order";
                    BiosSecondSetBootAltProp = "Automatic Boot Sequence";
                    BiosThirdSetBootAltProp = "Error Boot Sequence";

                    break;
                // instrumentedBIOS vendor, matched under two vendor strings: settings are read as
                // separate Name and Value properties, and every write carries a password wrapped
                // in its encoding tag.
                case "HP":
                case "HEWLETT-PACKARD":
                    VendorSupported = true;

                    NameSpace = "\\\\.\\root\\hp\\instrumentedBIOS";

                    // Bios General Stuff
                    SetSettingsQueryTable = "HP_BIOSSettingInterface";
                    GetSettingsQueryTable = "hp_biosSetting";
                    // Enumeration class that only TestBiosPassword reads, to find settings whose
                    // current values can be written back unchanged.
                    GetEnumerationQueryTable = "HP_BIOSEnumeration";
                    SaveQueryTable = "HP_SaveBiosSettings";
                    PasswordQueryTable = "HP_BIOSSettingInterface";

                    // Bios Password
                    BiosPasswordMethod = "SetBIOSSetting";
                    // Name of the password setting: ChangeBiosPassword writes it, and
                    // GetHpPasswordSupportedEncoding looks it up to learn which password encoding
                    // the firmware accepts.
                    BiosPasswordSubMethod = "Setup Password";
                    // Filled with an encoding and then a password, so "utf-16" and "pw" give
                    // "<utf-16/>pw"; this vendor's set-setting and password-test paths use this
                    // format for the password parameter.
                    BiosPasswordAction = "<{0}/>{1}";

                    // Bios Set Settings
                    BiosSetSettingsMethod = "SetBIOSSetting";
                    BiosSetSettingsAction = "{0},{1}, <utf-16/> {2}"; // name,value,pass

                    // Bios Save Settings
                    BiosSaveSettingsMethod = "SaveBiosSettings";
                    BiosSaveSettingsAction = "<{0}/>{1}";

                    // Unlike the root\wmi vendor, the name and the value come from two properties,
                    // so GetBootOrders can match names exactly instead of by prefix.
                    BiosCurrentSettingProp = "Name";  // Name
                    BiosValueSettingProp = "Value"; // Value

                    //Bios desired order in Get
                    BiosPrimaryBootOrderProp = "EFI Boot Order";
                    BiosSecondBootOrderProp = "Legacy Boot Order";

                    BiosPrimaryBootOrderAltProp = "Boot Order";
                    BiosSecondBootOrderAltProp = "Controller Order";

                    // Bios result
                    BiosSuccessStatus = Constants.HPSuccess;
                    // Only this vendor defines not-valid answers, which let TestBiosPassword tell
                    // a refused setting from a refused password.
                    BiosNotValidStatus = Constants.HPNotValidAnswer;


                    // Bios General parameters
                    BiosOperationReturnParameter = "Return";
                    BiosPasswordParameter = "Password";
                    BiosNameParameter = "Name";
                    BiosValueParameter = "Value";
                    BiosCurrentValueParameter = "CurrentValue";


                    // Items are comma-separated, and a device excluded from booting keeps its
                    // place in the list with " Disabled" appended; GetBootOrders strips the suffix
                    // when it reads the list.
                    BiosBootSeparator = ',';
                    BiosExcludeFromBoot = " Disabled";

                    // No third registry name or third set property is configured, and
                    // GetBootOrders fills only lists 0 and 1 for this vendor, so the third list
                    // stays empty and ModifyBiosBootOrder skips the third write.
                    BiosBootOrderRegname1 = "BootOrderHP1";
                    BiosBootOrderRegname2 = "BootOrderHP2";

                    BiosPrimarySetBootProp = "EFI Boot Order";
                    BiosSecondSetBootProp = "Legacy Boot Order";

                    BiosPrimarySetBootAltProp = "Boot Order";
                    BiosSecondSetBootAltProp = "Controller Order";

                    break;
                // DCIM vendor: each boot device is a separate WMI object, and order changes are
                // sent as arrays of object paths rather than as text.
                case "DELL INC.":
                    VendorSupported = true;

                    NameSpace = "\\\\.\\root\\DCIM\\SYSMAN";

                    // Bios General Stuff
                    SetSettingsQueryTable = "DCIM_BootConfigSetting";
                    GetSettingsQueryTable = "DCIM_BootSourceSetting";
                    // Despite the field name, this class is read for each component's
                    // AssignedSequence by GetBootOrdersDell; no save call is made for this vendor.
                    SaveQueryTable = "DCIM_OrderedComponent";
                    PasswordQueryTable = "DCIM_BIOSService";

                    // Bios Password
                    BiosPasswordMethod = "SetBIOSAttributes";
                    BiosPasswordSubMethod = "AdminPwd";
                    BiosPasswordAction = "<{0}> <{1}>";

                    // Bios Set Settings
                    BiosSetSettingsMethod = "ChangeBootOrder";
                    BiosSetSettingsAction = "<{0}> <{1}>";

                    // Bios Save Settings
                    BiosSaveSettingsMethod = "SaveBiosSettings";
                    BiosSaveSettingsAction = "<{0}/>{1}";

                    // Bios Check Settings
                    BiosCurrentSettingProp = "ElementName";
                    // ElementName gives the device's display name, and InstanceID gives the ':'
                    // and '-' separated identifier that GetBootOrders parses for the list type and
                    // the order.
                    BiosValueSettingProp = "InstanceID";

                    //Bios get Boot
                    BiosPrimaryBootOrderProp = "ElementName";
                    BiosSecondBootOrderProp = "ElementName";
                    BiosThirdBootOrderProp = "Error Boot Sequence";

                    BiosPrimaryBootOrderAltProp = "Boot Order";
                    BiosSecondBootOrderAltProp = "Controller Order";
                    BiosThirdBootOrderAltProp = "Error Boot Sequence";

                    // Bios result
                    BiosSuccessStatus = Constants.DellSuccess;

                    // Bios General parameters
                    BiosReturnParameter = "SetResult";
                    BiosOperationReturnParameter = "ReturnValue";
                    BiosPasswordParameter = "AuthorizationToken";
                    BiosBootParameter = "source";
                    // Attribute names and values are passed as string arrays with one entry per
                    // attribute, as ChangeBiosPassword and TestBiosPassword build them.
                    BiosNameParameter = "AttributeName";
                    BiosValueParameter = "AttributeValue";

                    // ':' separates the fields of an identifier and '-' splits each field, so the
                    // field "X-2" yields "2" as its numeric tail.
                    BiosBootSeparator = ':';
                    BiosBootSeparatorAlt = '-';



                    // These are list indexes rather than setting names: ChangeBiosSetting parses
                    // them with int.Parse and picks the boot configuration object whose path ends
                    // in the index followed by a quote.
                    BiosPrimarySetBootProp = "0";
                    BiosSecondSetBootProp = "1";
                    BiosThirdSetBootProp = "2";

                    BiosPrimarySetBootAltProp = "0";
                    BiosSecondSetBootAltProp = "1";
                    BiosThirdSetBootAltProp = "2";


                    BiosBootOrderRegname1 = "BootOrderDell1";
                    BiosBootOrderRegname2 = "BootOrderDell1";
                    BiosBootOrderRegname3 = "BootOrderDell1";


                    break;
                // For an unknown vendor, Vendor is blanked; on a first construction
                // VendorSupported is still false, so the public methods return before any vendor
                // switch is reached.
                default:
                    Vendor = string.Empty;
                    break;
            }
        }

        /// <summary>
        /// Returns whether the given password is accepted by the BIOS, with the vendor's raw
        /// result, or "Unexpected Error" when no BIOS object answers. Any exception is logged and
        /// thrown again, so that an error is not taken for a rejected password.
        /// </summary>
        private Tuple<bool, string> TestBiosPassword(string password)
        {
            var result = new Tuple<bool, string>(false, "Unexpected Error");
            try
            {
                // Every branch below shares this scope; WMI connects when the first searcher runs,
                // so a missing namespace surfaces as an exception in the catch.
                var managementScope = new ManagementScope(NameSpace);

                var currentVendor = Vendor.ToUpper();
                switch (currentVendor)
                {
                    case "DELL INC.":

                        // DCIM probe: writes a dummy attribute "Test" with the value "Test",
                        // authorised by the password; the method's ReturnValue and then the first
                        // SetResult code decide the answer.
                        using (var searcher = new ManagementObjectSearcher(managementScope, new SelectQuery($"SELECT * FROM {PasswordQueryTable}")))
                        {
                            using (var collection = searcher.Get())
                            {
                                foreach (ManagementObject manObj in collection)
                                {
                                    var settingsSetterMet = manObj.GetMethodParameters(BiosPasswordMethod);
                                    settingsSetterMet[BiosNameParameter] = new[] { "Test" };
                                    settingsSetterMet[BiosValueParameter] = new[] { "Test" };
                                    settingsSetterMet[BiosPasswordParameter] = password;

                                    var response = manObj.InvokeMethod(BiosPasswordMethod, settingsSetterMet, null);
                                    var biosResponse = response[BiosOperationReturnParameter]?.ToString();

                                    // A ReturnValue outside the success list returns at once with
                                    // "\1" appended, so "x" becomes "x\1", which marks a failure
                                    // at the method level rather than at the attribute level.
                                    if (!BiosSuccessStatus.Any(x => x.Equals(biosResponse.ToLower())))
                                    {
                                        manObj.Dispose();
                                        return new Tuple<bool, string>(false, biosResponse + "\\1");
                                    }

                                    // A missing SetResult gives null and an empty array gives "0";
                                    // the IsNullOrEmpty test below accepts null, while "0" passes
                                    // only if it is a success code.
                                    var parameters = (UInt32[])response[BiosReturnParameter];
                                    var changeResult = parameters?.FirstOrDefault().ToString();

                                    // A failure at this level gets "\2" appended; with several
                                    // objects the last one's verdict is kept, because the loop
                                    // does not stop.
                                    if (string.IsNullOrEmpty(changeResult) || BiosSuccessStatus.Any(x => x.Equals(changeResult)))
                                        result = new Tuple<bool, string>(true, changeResult);
                                    else
                                        result = new Tuple<bool, string>(false, changeResult + "\\2");

                                    manObj.Dispose();
                                }
                            }
                        }

                        break;
                    case "LENOVO":

                        // root\wmi probe: first writes "Password Count Exceeded Error" as
                        // "Disabled" using the password and ignores the answer, then lets the save
                        // call below, authorised by the same password, decide.
                        using (var searcher = new ManagementObjectSearcher(managementScope, new SelectQuery($"SELECT * FROM {SetSettingsQueryTable}")))
                        {
                            using (var collection = searcher.Get())
                            {
                                foreach (ManagementObject manObj in collection)
                                {
                                    var settingsSetterMet = manObj.GetMethodParameters(BiosSetSettingsMethod);
                                    settingsSetterMet[BiosPasswordParameter] = string.Format(BiosSetSettingsAction, "Password Count Exceeded Error", "Disabled", password);

                                    manObj.InvokeMethod(BiosSetSettingsMethod, settingsSetterMet, null);
                                    manObj.Dispose();
                                }
                            }
                        }

                        // Each save object overwrites result, so with several objects the last
                        // answer wins; the answer is lowercased before the success-list check.
                        using (var searcher = new ManagementObjectSearcher(managementScope, new SelectQuery($"SELECT * FROM {SaveQueryTable}")))
                        {
                            using (var collection = searcher.Get())
                            {
                                foreach (ManagementObject manObj in collection)
                                {
                                    var settingsSetterMet = manObj.GetMethodParameters(BiosSaveSettingsMethod);
                                    settingsSetterMet[BiosPasswordParameter] = string.Format(BiosSaveSettingsAction, password);

                                    var response = manObj.InvokeMethod(BiosSaveSettingsMethod, settingsSetterMet, null);
                                    var biosResponse = response[BiosOperationReturnParameter] as string;

                                    manObj.Dispose();

                                    if (BiosSuccessStatus.Any(x => x.Equals(biosResponse.ToLower())))
                                        result = new Tuple<bool, string>(true, biosResponse);
                                    else
                                        result = new Tuple<bool, string>(false, biosResponse);
                                }
                            }
                        }

                        break;
                    case "HP":
                    case "HEWLETT-PACKARD":

                        // instrumentedBIOS probe: reads every enumeration setting's current value,
                        // then writes settings back unchanged with the password until the firmware
                        // gives an answer about the password itself.
                        var currSettings = new List<Tuple<string, string>>();

                        using (var searcher = new ManagementObjectSearcher(managementScope, new SelectQuery($"SELECT * FROM {GetEnumerationQueryTable}")))
                        {
                            using (var collection = searcher.Get())
                            {
                                foreach (var manObj in collection)
                                {
                                    var name = manObj[BiosNameParameter]?.ToString();
                                    var value = manObj[BiosCurrentValueParameter]?.ToString();

                                    // Settings without a name or a current value are skipped,
                                    // because they could not be written back as they are.
                                    if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(value))
                                        currSettings.Add(new Tuple<string, string>(name, value));

                                    manObj.Dispose();
                                }
                            }
                        }

                        // At least two usable settings are needed; with zero or one, the method
                        // returns (false, "Invalid settings to validate") without writing
                        // anything.
                        if (currSettings.Count <= 1)
                            return new Tuple<bool, string>(false, "Invalid settings to validate");

                        // Settings are tried in enumeration order, stopping at the first answer
                        // that is either a success code or outside the not-valid list.
                        foreach (var setting in currSettings)
                        {
                            var testResult = false;
                            using (var searcher = new ManagementObjectSearcher(managementScope, new SelectQuery($"SELECT * FROM {SetSettingsQueryTable}")))
                            {
                                using (var collection = searcher.Get())
                                {
                                    foreach (ManagementObject manObj in collection)
                                    {
                                        var settingsSetterMet = manObj.GetMethodParameters(BiosSetSettingsMethod);
                                        settingsSetterMet[BiosNameParameter] = setting.Item1;
                                        settingsSetterMet[BiosValueParameter] = setting.Item2;

                                        // The encoding is looked up with a full WMI query for
                                        // every setting tried; "kbd" passwords are first converted
                                        // by TextHelper.StringToKBD, and any other encoding
                                        // throws.
                                        var pwdEncoding = GetHpPasswordSupportedEncoding();
                                        switch (pwdEncoding)
                                        {
                                            case "utf-16":
                                                settingsSetterMet[BiosPasswordParameter] = string.Format(BiosPasswordAction, pwdEncoding, password);
                                                break;
                                            case "kbd":
                                                settingsSetterMet[BiosPasswordParameter] = string.Format(BiosPasswordAction, pwdEncoding, TextHelper.StringToKBD(password));
                                                break;
                                            default:
                                                throw new Exception("Invalid Hewlett Packard encoding " + pwdEncoding);
                                        }

                                        var response = manObj.InvokeMethod(BiosSetSettingsMethod, settingsSetterMet, null);
                                        var biosResponse = response[BiosOperationReturnParameter]?.ToString().ToLower();

                                        // There are three outcomes: a success code marks the
                                        // password valid; an answer in the not-valid list means
                                        // this setting refused the write, so the next setting is
                                        // tried; any other answer marks the password invalid.
                                        if (BiosSuccessStatus.Any(x => x.Equals(biosResponse)))
                                        {
                                            result = new Tuple<bool, string>(true, biosResponse);
                                            testResult = true;
                                        }
                                        else if (!BiosNotValidStatus.Any(x => x.Equals(biosResponse)))
                                        {
                                            _logging.Info("Value \"" + setting.Item1 + "\" response: " + biosResponse);
                                            result = new Tuple<bool, string>(false, biosResponse);
                                            testResult = true;
                                        }

                                        manObj.Dispose();
                                        // Only the first interface object is used for each
                                        // setting.
                                        break;
                                    }
                                }
                            }

                            // there is no way to really know if we could use the secondary password
                            if (testResult)
                                break;
                        }

                        break;
                    default:
                        // Unrecognised vendors throw here and reach the catch below like any other
                        // exception in the try.
                        throw new Exception("Invalid vendor");
                }
            }
            catch (Exception ex)
            {
                // Walks the InnerException chain, appending each message and stack trace with a
                // dashed separator line, so nested causes are listed from outer to inner.
                var ErrorMessage = string.Empty;
                var StackTrace = string.Empty;
                while (ex != null)
                {
                    ErrorMessage += ex.Message + Environment.NewLine;
                    ErrorMessage += "-------------" + Environment.NewLine;
                    StackTrace += ex.StackTrace + Environment.NewLine;
                    StackTrace += "-------------" + Environment.NewLine;
                    ex = ex.InnerException;
                }

                _logging.Error($"Error calling BIOS: {ErrorMessage}\n\nStack trace: {StackTrace}");
                throw;
            }

            // When every setting was refused as not valid, result is still the initial (false,
            // "Unexpected Error").
            return result;
        }

        /// <summary>
        /// Builds a BiosPasswordValidation step by step; each early return hands back only the
        /// fields set so far, and exceptions are logged and swallowed, so the caller always gets
        /// the result as filled up to that point.
        /// </summary>
        public BiosPasswordValidation CheckPasswordIsValid(Computer computer)
        {
            var result = new BiosPasswordValidation();

            if (!VendorSupported)
            {
                _logging.Info("BIOS administration is not supported on this device");
                return result;
            }

            try
            {
                // A missing registry value casts to null, which GetValueOrDefault turns into 0, so
                // an absent value means disabled; a value of another type makes the cast throw
                // into the catch below.
                var passwordFeatureEnabled = ((int?)RegKeys.GetBoardgentRegistrySetting("ManageBiosAndUEFI", "\\Bios")).GetValueOrDefault() != 0;
                var passwordAdminEnabled = ((int?)RegKeys.GetBoardgentRegistrySetting("BiosAdmPwdEnabled", "")).GetValueOrDefault() != 0;

                _logging.Info($"BIOS Boot Administration enabled: {passwordFeatureEnabled}");
                _logging.Info($"BIOS Password Administration enabled: {passwordAdminEnabled}");

                // Validation runs when either feature is enabled, unlike ModifyBiosBootOrder,
                // which needs both.
                if (!passwordAdminEnabled && !passwordFeatureEnabled)
                    return result;

                // Null settings become an empty string, and a null deserialisation result is
                // replaced by default settings so that the later property reads work.
                var biosSettings = JsonConvert.DeserializeObject<ComputerBiosSettings>(computer.Settings ?? string.Empty);

                if (biosSettings == null)
                    biosSettings = new ComputerBiosSettings();

                // The registry's password timestamp and boot-order timestamp must both pass
                // IsADInformationValid against the values held in AD; otherwise nothing is tested
                // and the result comes back unfilled.
                var localTimestamp = (string)RegKeys.GetBoardgentRegistrySetting("PasswordLastResultTimeStampLocal", "\\Bios");
                if (!_activeDirectoryUtils.IsADInformationValid(localTimestamp, biosSettings.LastResultTimeStamp))
                {
                    _logging.Error("The BIOS Password AD information is out of date or invalid.");
                    _logging.Info("Local: " + localTimestamp);
                    _logging.Info($"AD: {biosSettings.LastResultTimeStamp}");

                    return result;
                }

                localTimestamp = (string)RegKeys.GetBoardgentRegistrySetting("OrderLastResultTimeStampLocal", "\\Bios");
                if (!_activeDirectoryUtils.IsADInformationValid(localTimestamp, biosSettings.BootOrderLastResultTimeStamp))
                {
                    _logging.Error("The Boot order AD information is out of date or invalid.");
                    _logging.Info("Local: " + localTimestamp);
                    _logging.Info($"AD: {biosSettings.BootOrderLastResultTimeStamp}");

                    return result;
                }

                // The check's output text is stored in the settings so that it travels to AD with
                // the next save.
                var passwordInBIOSResponse = _biosUtils.ValidateIfBIOSHasPassword(false);
                biosSettings.PasswordInBIOS = passwordInBIOSResponse.Output;

                // Only a definite "no password" skips testing; when the check reports an error,
                // the method carries on and tests the password anyway.
                if (!passwordInBIOSResponse.HasError && !passwordInBIOSResponse.HasPassword)
                {
                    var updatedSettings = JsonConvert.SerializeObject(biosSettings);

                    _logging.Info("BIOS has no password set");

                    var retry = 0;
                    // Retry pattern shared by the AD writes: up to Constants.RetiresToReportAD
                    // attempts, with a null result or an exception counting as failure and
                    // Constants.TimeToSleep between attempts; a success replaces computer with the
                    // object AD returns.
                    while (retry < Constants.RetiresToReportAD)
                    {
                        try
                        {
                            var savedComputer = _activeDirectoryUtils.SetSettings(computer.ComputerName, updatedSettings);
                            if (savedComputer != null)
                            {
                                computer = savedComputer;
                                _logging.Info($"BIOS has no password was saved in AD:\n{computer}");
                                break;
                            }

                        }
                        catch
                        {
                            _logging.Error("Error reporting BIOS has no password in AD");
                        }

                        retry++;
                        Thread.Sleep(Constants.TimeToSleep);
                    }

                    return result;
                }

                result.HasPasswordInBios = true;

                // Get the password on AD
                var adPassword = computer.Password;

                // An empty AD password falls back to the registry default, and IsDefaultPassword
                // records that the tested value did not come from AD.
                if (string.IsNullOrWhiteSpace(adPassword))
                {
                    adPassword = _biosUtils.GetDefaultPasswordFromRegistry();
                    result.IsDefaultPassword = true;
                }

                if (string.IsNullOrWhiteSpace(adPassword))
                {
                    _logging.Error("Password is empty in Active Directory and Registry Keys are empty");
                    return result;
                }

                result.AdPassword = adPassword;

                // While the lock flag is set, the result has HasPasswordInBios and AdPassword
                // filled, but no test is made.
                if (biosSettings.BiosLocked)
                {
                    _logging.Error("BIOS management paused until BIOS password is verified in the Console.");
                    return result;
                }

                // Prevents too many call to BIOS by restarting
                // Might call more than once if user login happends before computer boot
                var systemStart = _biosUtils.GetSystemStartDate();
                // Item1 reports whether the start time could be read; without it the method cannot
                // tell whether it has already tested during this start, so it stops.
                if (!systemStart.Item1)
                    return result;

                var lastValidationTimestampStr = (string)RegKeys.GetBoardgentRegistrySetting("LastValidationTimeStampLocal", "\\Bios");
                // A non-negative comparison between the stored validation time and the system
                // start is taken to mean the password was already tested since this start, so the
                // stored result is reused instead of calling the firmware again.
                if (!String.IsNullOrEmpty(lastValidationTimestampStr) && DateTimeHelper.CompareRegistryDateAndDateTime(lastValidationTimestampStr, systemStart.Item2) >= 0)
                {
                    var lastValidationResult = (string)RegKeys.GetBoardgentRegistrySetting("LastValidationResultLocal", "\\Bios");
                    var passwordValid = false;

                    // A pending restart reports the password as not valid until the new one takes
                    // effect.
                    if (biosSettings.RestartRequired)
                    {
                        _logging.Info($"It is necessary to restart to apply the new BIOS password");
                    }
                    else
                    {
                        // The valid branch below stores "" and the invalid branch stores
                        // "Protected:...", so an empty or missing stored result reads as valid.
                        passwordValid = string.IsNullOrEmpty(lastValidationResult);
                        _logging.Info($"It is necessary to restart to validate the password again");
                        _logging.Info($"Result of the last password validation: {(passwordValid ? "Valid" : "Invalid")} password");
                    }

                    result.IsValid = passwordValid;
                    return result;
                }

                var updateAdPassword = false;
                var changedBiosPassword = false;
                var biosResult = string.Empty;

                // The primary test uses the AD password or the registry default; an exception from
                // TestBiosPassword lands in the catch below.
                var validationResult = TestBiosPassword(result.AdPassword);

                result.IsValid = validationResult.Item1;
                biosResult = validationResult.Item2;

                if (!result.IsValid)
                {
                    if (!string.IsNullOrEmpty(biosSettings.LastPassword))
                    {
                        // Waits five seconds before the second firmware call.
                        Thread.Sleep(5000);

                        // LastPassword holds the password that was current before the last
                        // rotation, as ModifyBiosPassword stores it.
                        var validationBackupResult = TestBiosPassword(biosSettings.LastPassword);

                        result.IsValid = validationBackupResult.Item1;
                        biosResult = validationBackupResult.Item2;

                        // For the root\wmi vendor, a working backup is recorded only as
                        // RestartRequired and reported as invalid; for the other vendors, the
                        // backup becomes the AD password.
                        if (result.IsValid)
                        {
                            // Using Backup Password as Primary
                            if (Vendor.ToUpper() == "LENOVO") // It only supposted setup pass, no change possible main pass
                            {
                                changedBiosPassword = true;
                                result.IsValid = false;

                                _logging.Info($"It is necessary to restart to apply the new BIOS password");
                            }
                            else
                            {
                                _logging.Error($"The password is not valid: {validationResult.Item2}");
                                updateAdPassword = true;
                                result.AdPassword = biosSettings.LastPassword;
                            }
                        }
                        else
                        {
                            _logging.Error($"The password is not valid: {validationResult.Item2}");
                            _logging.Error($"The backup password is not valid: {validationBackupResult.Item2}");
                        }
                    }
                    else
                    {
                        _logging.Error($"The password is not valid: {validationResult.Item2}");
                    }
                }

                // Update LastValidationTimeStampLocal
                RegKeys.SetBoardgentRegistrySetting("LastValidationTimeStampLocal", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "\\Bios");

                // One retry loop serves both cases: a restart flag written through the settings,
                // or the backup written back as the AD password.
                if (updateAdPassword || changedBiosPassword)
                {
                    var retry = 0;
                    var savedValidationResult = false;
                    while (retry < Constants.RetiresToReportAD)
                    {
                        try
                        {
                            Computer savedComputer;
                            if (changedBiosPassword)
                            {
                                biosSettings.RestartRequired = true;
                                var updatedSettings = JsonConvert.SerializeObject(biosSettings);
                                savedComputer = _activeDirectoryUtils.SetSettings(computer.ComputerName, updatedSettings);
                            }
                            else
                            {
                                computer.Password = result.AdPassword;
                                savedComputer = _activeDirectoryUtils.SetBiosPassword(computer);
                            }

                            if (savedComputer != null)
                            {
                                computer = savedComputer;
                                savedValidationResult = true;
                                _logging.Info($"BIOS password updated in AD:\n{computer}");
                                break;
                            }
                        }
                        catch
                        {
                            _logging.Error("Error updating BIOS password in AD");
                        }

                        retry++;
                        Thread.Sleep(Constants.TimeToSleep);
                    }

                    // If AD could not be updated, AD and the firmware disagree, so the result is
                    // forced to invalid with "Invalid password in AD".
                    if (!savedValidationResult)
                    {
                        result.IsValid = false;
                        biosResult = "Invalid password in AD";
                        _logging.Error("Error reporting the right password in AD, marking password as invalid");
                    }
                }

                // The restart path returns before the validation result, its registry copy and the
                // settings are saved.
                if (changedBiosPassword)
                    return result;

                // Every other path clears the restart flag, and the settings save below carries
                // that to AD.
                biosSettings.RestartRequired = false;

                if (result.IsValid)
                {
                    _logging.Info($"The password {result.AdPassword.Substring(0, 3)}********* is valid");
                    // MinValue marks that no failure is pending.
                    biosSettings.InvalidPasswordTimeStamp = DateTime.MinValue;

                    // Stored as "Protected:result", with True on success or the BIOS response on
                    // failure; the password itself is never stored.
                    biosSettings.PasswordValidation = $"Protected:{true}";

                    RegKeys.SetBoardgentRegistrySetting("LastValidationResultLocal", "", "\\Bios");
                }
                else
                {
                    // The lock makes CheckPasswordIsValid, ModifyBiosPassword and
                    // ModifyBiosBootOrder return early until the flag is cleared in AD.
                    if (Vendor.ToUpper() == "LENOVO")
                    {
                        // We lock Lenovo, because we cannot validate the password if we don't know it
                        biosSettings.BiosLocked = true;
                    }

                    // Only the first failure time is kept: failures 10 days ago and 3 days ago
                    // leave the 10-day-old time in place until a valid result resets it to
                    // MinValue.
                    if (biosSettings.InvalidPasswordTimeStamp == DateTime.MinValue)
                        biosSettings.InvalidPasswordTimeStamp = DateTime.Now;

                    var passwordValidationStr = $"Protected:{biosResult}";
                    biosSettings.PasswordValidation = passwordValidationStr;
                    // The same text goes to the registry, so the cached branch reads a non-empty
                    // value, and therefore invalid, for the rest of this system start.
                    RegKeys.SetBoardgentRegistrySetting("LastValidationResultLocal", passwordValidationStr, "\\Bios");
                }

                var settings = JsonConvert.SerializeObject(biosSettings);

                var retrySave = 0;
                // The final settings save runs even when no AD update above was needed; a failure
                // is only logged.
                while (retrySave < Constants.RetiresToReportAD)
                {
                    try
                    {
                        var savedComputer = _activeDirectoryUtils.SetSettings(computer.ComputerName, settings);

                        if (savedComputer != null)
                        {
                            computer = savedComputer;
                            _logging.Info($"BIOS password validation was saved in AD:\n{computer}");

                            break;
                        }
                    }
                    catch (Exception)
                    {
                        _logging.Error("Error reporting BIOS password validation in AD");
                    }

                    retrySave++;
                    Thread.Sleep(Constants.TimeToSleep);
                }

                _logging.Info("Current Settings: " + TextHelper.ParseComputerSettings(biosSettings));
            }

            catch (Exception ex)
            {
                var ErrorMessage = string.Empty;
                var StackTrace = string.Empty;
                while (ex != null)
                {
                    ErrorMessage += ex.Message + Environment.NewLine;
                    ErrorMessage += "-------------" + Environment.NewLine;
                    StackTrace += ex.StackTrace + Environment.NewLine;
                    StackTrace += "-------------" + Environment.NewLine;
                    ex = ex.InnerException;
                }

                _logging.Error($"Error: {ErrorMessage}\n\nStack trace: {StackTrace}");
            }

            return result;
        }

        /// <summary>
        /// Rotates the firmware password. The password argument is the current one from AD; a new
        /// random password is written to AD first and then set in the firmware, and AD is rolled
        /// back if the firmware refuses it.
        /// </summary>
        public void ModifyBiosPassword(Computer computer, string password)
        {
            if (!VendorSupported)
            {
                return;
            }

            try
            {
                if (string.IsNullOrEmpty(password))
                {
                    _logging.Error("Error getting AD password");
                    return;
                }

                // Only the password feature flag matters here; the boot-order flag plays no part.
                var passwordAdminEnabled = ((int?)RegKeys.GetBoardgentRegistrySetting("BiosAdmPwdEnabled", "")).GetValueOrDefault() != 0;
                _logging.Info($"BIOS Password Administration enabled: {passwordAdminEnabled}");

                if (!passwordAdminEnabled)
                    return;

                var biosSettings = JsonConvert.DeserializeObject<ComputerBiosSettings>(computer.Settings ?? string.Empty);

                if (biosSettings == null)
                    biosSettings = new ComputerBiosSettings();

                // Only the password timestamp is checked, since this method writes only that one.
                var localTimestamp = (string)RegKeys.GetBoardgentRegistrySetting("PasswordLastResultTimeStampLocal", "\\Bios");
                if (!_activeDirectoryUtils.IsADInformationValid(localTimestamp, biosSettings.LastResultTimeStamp))
                {
                    _logging.Error("The AD information is out of date or invalid.");
                    _logging.Info("Local: " + localTimestamp);
                    _logging.Info($"AD: {biosSettings.LastResultTimeStamp}");
                    return;
                }

                if (biosSettings.BiosLocked)
                {
                    _logging.Error("BIOS management paused until BIOS password is verified in the Console.");
                    return;
                }

                // The age in days feeds both the expiry check and the new expiry date; a missing
                // registry value falls back to the default constant.
                var days = (int?)RegKeys.GetBoardgentRegistrySetting("PasswordAgeDays", "\\Bios") ?? Constants.PasswordAgeDaysDefaultValue;
                if (!IsBiosPasswordExpired(computer, days))
                {
                    _logging.Info("BIOS Password not expired");
                    return;
                }

                _logging.Info("Current Settings: " + TextHelper.ParseComputerSettings(biosSettings));

                var complexity = (int?)RegKeys.GetBoardgentRegistrySetting("PasswordComplexity", "\\Bios") ?? Constants.PasswordComplexityDefaultValue;
                var length = (int?)RegKeys.GetBoardgentRegistrySetting("PasswordLength", "\\Bios") ?? Constants.PasswordLengthDefaultValue;
                // Complexity is capped at 3, so a registry value of 5 is used as 3 and a value of
                // 2 stays 2; the length is passed on as read.
                var newPassword = TextHelper.GetRandomAlphanumericString(length, complexity > 3 ? 3 : complexity);

                // The previous backup and the last success time are kept for the fallback attempt
                // and for the rollback below.
                var oldPassword = biosSettings.LastPassword;
                var lastDate = biosSettings.LastSuccessResultTimeStamp;

                var now = DateTime.Now;

                // Puts the new password and an expiry of now plus days on the computer object that
                // SetPassword sends to AD.
                SetComputerPasswordAndDate(computer, newPassword, days);

                biosSettings.LastResult = "true";
                // The password being replaced becomes the backup that CheckPasswordIsValid tries
                // when the AD password fails.
                biosSettings.LastPassword = password;
                biosSettings.LastResultTimeStamp = now;
                biosSettings.LastSuccessResultTimeStamp = now;
                biosSettings.Vendor = Vendor;
                computer.Settings = JsonConvert.SerializeObject(biosSettings);

                var retrySaving = 0;
                bool savedNewPassword = false;
                // AD is written before the firmware, so the firmware never gets a password that
                // was not first stored; if every attempt fails, the method returns with the
                // firmware unchanged.
                while (retrySaving < Constants.RetiresToReportAD)
                {
                    try
                    {
                        var savedComputer = _activeDirectoryUtils.SetPassword(computer);
                        if (savedComputer != null)
                        {
                            computer = savedComputer;
                            _logging.Info($"BIOS result saved in AD:\n{computer}");
                            savedNewPassword = true;
                            break;
                        }
                    }
                    catch
                    {
                        _logging.Error("Error saving BIOS result in AD");
                    }

                    retrySaving++;
                    Thread.Sleep(Constants.TimeToSleep);
                }

                if (!savedNewPassword)
                    return;

                // The registry timestamp matches the LastResultTimeStamp just saved to AD, which
                // IsADInformationValid compares on later runs.
                RegKeys.SetBoardgentRegistrySetting("PasswordLastResultTimeStampLocal", now.ToString("yyyy-MM-dd HH:mm:ss"), "\\Bios");

                var biosChanged = ChangeBiosPassword(password, newPassword);

                _logging.Info($"BIOS Change password result {biosChanged.Item1} - {biosChanged.Item2}");
                // If the firmware refused the AD password, a second attempt five seconds later
                // uses the previous backup, for the case where the firmware still held that older
                // password.
                if (!biosChanged.Item1 && !String.IsNullOrEmpty(oldPassword))
                {
                    Thread.Sleep(5000);
                    biosChanged = ChangeBiosPassword(oldPassword, newPassword);
                    _logging.Info($"Fallback BIOS Change password result {biosChanged.Item1} - {biosChanged.Item2}");

                    if (biosChanged.Item1)
                    {
                        // The firmware had held oldPassword, so that password is the true previous
                        // one and replaces the backup stored in AD.
                        biosSettings.LastPassword = oldPassword;
                        var backupSettings = JsonConvert.SerializeObject(biosSettings);
                        var retryBackup = 0;
                        while (retryBackup < Constants.RetiresToReportAD)
                        {
                            try
                            {
                                var savedComputer = _activeDirectoryUtils.SetSettings(computer.ComputerName, backupSettings);
                                if (savedComputer != null)
                                {
                                    computer = savedComputer;
                                    _logging.Info($"Backup password was saved in AD:\n{computer}");
                                    break;
                                }
                            }
                            catch
                            {
                                _logging.Error("Error saving backup password in AD");
                            }

                            retryBackup++;
                            Thread.Sleep(Constants.TimeToSleep);
                        }
                    }
                }

                // We want to rollback if has error, even if we could already change back with the backup password
                if (!biosChanged.Item1)
                {
                    _logging.Error("BIOS Password change failed");
                    now = now.AddSeconds(1); // To allow retry again without having to wait for another interval, we add some seconds to the now
                    // Rollback: AD gets the old password back with zero days, so its expiry is now
                    // and the next run finds it expired; LastSuccessResultTimeStamp is restored,
                    // and LastResult keeps the firmware's answer.
                    SetComputerPasswordAndDate(computer, password, 0);
                    biosSettings.LastResult = biosChanged.Item2;
                    biosSettings.LastPassword = oldPassword;
                    biosSettings.LastResultTimeStamp = now;
                    biosSettings.LastSuccessResultTimeStamp = lastDate;
                    biosSettings.Vendor = Vendor;
                    // Assigned on every rollback, so a failed change locks the root\wmi vendor and
                    // clears the lock for the other vendors.
                    biosSettings.BiosLocked = Vendor.ToUpper() == "LENOVO"; // lenovo only supports bios setup password

                    computer.Settings = JsonConvert.SerializeObject(biosSettings);

                    var retryLast = 0;
                    while (retryLast < Constants.RetiresToReportAD)
                    {
                        try
                        {
                            var savedComputer = _activeDirectoryUtils.SetPassword(computer);

                            if (savedComputer != null)
                            {
                                computer = savedComputer;
                                _logging.Info($"BIOS rollback in AD:\n{computer}");
                                break;
                            }
                        }
                        catch
                        {
                            _logging.Error("Error on BIOS rollback in AD");
                        }

                        retryLast++;
                        Thread.Sleep(Constants.TimeToSleep);
                    }

                    // The registry timestamp is updated even when the AD rollback failed, matching
                    // the LastResultTimeStamp that was sent.
                    RegKeys.SetBoardgentRegistrySetting("PasswordLastResultTimeStampLocal", now.ToString("yyyy-MM-dd HH:mm:ss"), "\\Bios");

                    return;
                }

                _logging.Info("BIOS Password changed successfully");
            }
            catch (Exception ex)
            {
                var ErrorMessage = string.Empty;
                var StackTrace = string.Empty;
                while (ex != null)
                {
                    ErrorMessage += ex.Message + Environment.NewLine;
                    ErrorMessage += "-------------" + Environment.NewLine;
                    StackTrace += ex.StackTrace + Environment.NewLine;
                    StackTrace += "-------------" + Environment.NewLine;
                    ex = ex.InnerException;
                }

                _logging.Error($"Error: {ErrorMessage}\n\nStack trace: {StackTrace}");
            }
        }

        /// <summary>
        /// Reorders the firmware boot lists to follow the registry preferences: devices named in
        /// the registry move to the front in registry order, the rest are excluded as each vendor
        /// allows, each list is written with the password, and the outcome is saved to AD.
        /// </summary>
        public void ModifyBiosBootOrder(Computer computer, string password)
        {
            if (!VendorSupported)
            {
                return;
            }

            try
            {
                if (string.IsNullOrEmpty(password))
                {
                    _logging.Error("Error getting AD password");
                    return;
                }

                // Validate Boot order enable to continue
                var passwordFeatureEnabled = ((int?)RegKeys.GetBoardgentRegistrySetting("ManageBiosAndUEFI", "\\Bios")).GetValueOrDefault() != 0;
                var passwordAdminEnabled = ((int?)RegKeys.GetBoardgentRegistrySetting("BiosAdmPwdEnabled", "")).GetValueOrDefault() != 0;

                _logging.Info($"BIOS Boot Administration enabled: {passwordFeatureEnabled}");
                _logging.Info($"BIOS Password Administration enabled: {passwordAdminEnabled}");

                // Both flags must be enabled here, while CheckPasswordIsValid needs only one of
                // them.
                if (!passwordAdminEnabled || !passwordFeatureEnabled)
                    return;

                var biosSettings = JsonConvert.DeserializeObject<ComputerBiosSettings>(computer.Settings ?? string.Empty);

                if (biosSettings == null)
                    biosSettings = new ComputerBiosSettings();

                var localTimestamp = (string)RegKeys.GetBoardgentRegistrySetting("OrderLastResultTimeStampLocal", "\\Bios");
                if (!_activeDirectoryUtils.IsADInformationValid(localTimestamp, biosSettings.BootOrderLastResultTimeStamp))
                {
                    _logging.Error("The AD information is out of date or invalid.");
                    _logging.Info("Local: " + localTimestamp);
                    _logging.Info($"AD: {biosSettings.BootOrderLastResultTimeStamp}");
                    return;
                }

                if (biosSettings.BiosLocked)
                {
                    _logging.Error("BIOS management paused until BIOS password is verified in the Console.");
                    return;
                }

                // The system must have started after both the last password change and the last
                // boot-order attempt, so each system start allows one attempt.
                var rebooted = HasBeenRestarted(biosSettings, false, true);
                if (!rebooted)
                    return;

                _logging.Info("Current Settings: " + TextHelper.ParseComputerSettings(biosSettings));


                // Registry multi-string values are cast to string arrays; a missing value gives
                // null and leaves that list out of the reordering.
                var bootOrderReg1 = ((string[])RegKeys.GetBoardgentRegistrySetting(BiosBootOrderRegname1, "\\Bios"))?.ToList();
                var bootOrderReg2 = ((string[])RegKeys.GetBoardgentRegistrySetting(BiosBootOrderRegname2, "\\Bios"))?.ToList();
                var bootOrderReg3 = ((string[])RegKeys.GetBoardgentRegistrySetting(BiosBootOrderRegname3, "\\Bios"))?.ToList();

                var bootOrdersReg = new List<string>[] { bootOrderReg1, bootOrderReg2, bootOrderReg3 };


                // Get Bios boot order
                var biosBootOrders = GetBootOrders();

                // GetBootOrders returns null only when a root\wmi list contains "bad device type".
                if (biosBootOrders == null)
                {
                    _logging.Error("Invalid boot order.");
                    return;
                }

                // Copies of the lists as read, used to put back a list whose write failed so that
                // the AD summary matches the firmware; biosBootOrders itself is reordered in
                // place.
                var bootOrders = biosBootOrders.Select(x => x?.ToList()).ToArray();

                // Both arrays have three slots, one per boot list.
                for (var index = 0; index < bootOrdersReg.Count(); index++)
                {
                    var bootOrderReg = bootOrdersReg[index];
                    var biosBootOrder = biosBootOrders[index];

                    _logging.Info($"Current boot order {index}: " + string.Join(";", biosBootOrder));

                    if (biosBootOrder != null && bootOrderReg != null)
                    {
                        // start counts the devices already moved to the front, and each match is
                        // swapped into that slot. For example, firmware [A,B,C,D] and registry
                        // [C,X,A] give [C,B,A,D] after C, no change for X, then [C,A,B,D] after A,
                        // leaving start at 2.
                        var start = 0;
                        for (var i = 0; i < bootOrderReg.Count; i++)
                        {
                            // Matching is by prefix, so a registry entry only needs to be the
                            // leading part of the BIOS device name, and the first device not yet
                            // placed that matches wins. Registry entries with no matching device
                            // are skipped and do not advance start.
                            var device = biosBootOrder.Skip(start).FirstOrDefault(x => x.StartsWith(bootOrderReg[i]));
                            if (!string.IsNullOrWhiteSpace(device))
                            {
                                // IndexOf searching from start finds the matched device among
                                // those not yet placed, so a device with the same name that was
                                // already placed is not moved again.
                                var position = biosBootOrder.IndexOf(device, start);

                                biosBootOrders[index][position] = biosBootOrders[index][start];
                                biosBootOrders[index][start] = device;

                                start++;
                            }
                        }

                        // if there are items that aren't listed in the regkey, exclude them from boot
                        if (start > 0 && start < biosBootOrders[index].Count())
                        {
                            // Nothing is excluded when no registry entry matched (start 0) or when
                            // every device was placed. In the example, B and D are left over: the
                            // root\wmi vendor gets [C, "A;[Excluded from boot order:B:D]"], the
                            // instrumentedBIOS vendor gets [C, A, "B Disabled", "D Disabled"], and
                            // the DCIM vendor gets [C, A].
                            string currentVendor = Vendor.ToUpper();
                            switch (currentVendor)
                            {
                                case "LENOVO":
                                    var excluded = biosBootOrders[index].Skip(start).ToArray();
                                    biosBootOrders[index] = biosBootOrders[index].Take(start).ToList();
                                    // The exclusion text rides on the last kept item, so joining
                                    // with ':' in ChangeBiosSetting yields "C:A;[...]", the single
                                    // string this setting takes.
                                    biosBootOrders[index][start - 1] = biosBootOrders[index][start - 1] + ";[" + BiosExcludeFromBoot + string.Join(BiosBootSeparator.ToString(), excluded) + "]";
                                    break;
                                case "HP":
                                case "HEWLETT-PACKARD":
                                    for (var i = start; i < biosBootOrders[index].Count(); i++)
                                        biosBootOrders[index][i] = biosBootOrders[index][i] + BiosExcludeFromBoot;
                                    break;
                                case "DELL INC.":
                                    biosBootOrders[index] = biosBootOrders[index].Take(start).ToList();
                                    break;
                                default:
                                    throw new Exception("Invalid vendor");
                            }


                        }
                    }
                }

                var primaryOrderChanged = false;
                var secondaryOrderChanged = false;
                var tertiaryOrderChanged = false;
                var continueTrying = true;

                // Empty or missing lists are not written; a failed write under the primary name is
                // retried under the alternate name when the two differ.
                if (biosBootOrders[0] != null && biosBootOrders[0].Any())
                {
                    _logging.Info("New boot order 0: " + string.Join(";", biosBootOrders[0]));
                    try
                    {
                        primaryOrderChanged = ChangeBiosSetting(BiosPrimarySetBootProp, biosBootOrders[0], password);
                        if (!primaryOrderChanged && BiosPrimarySetBootAltProp != BiosPrimarySetBootProp)
                            primaryOrderChanged = ChangeBiosSetting(BiosPrimarySetBootAltProp, biosBootOrders[0], password);
                    }
                    catch (Exception ex)
                    {
                        var ErrorMessage = string.Empty;
                        var StackTrace = string.Empty;
                        while (ex != null)
                        {
                            ErrorMessage += ex.Message + Environment.NewLine;
                            ErrorMessage += "-------------" + Environment.NewLine;
                            StackTrace += ex.StackTrace + Environment.NewLine;
                            StackTrace += "-------------" + Environment.NewLine;
                            ex = ex.InnerException;
                        }

                        // Errors in one list are logged here so the other lists still get their
                        // turn.
                        _logging.Error("Error changing boot order 0: " + ErrorMessage + "\nStack trace: " + StackTrace);
                    }

                    if (!primaryOrderChanged)
                    {
                        _logging.Error("Boot order 0 not changed");
                        // On failure the list as read is put back, so the string saved to AD
                        // describes what the firmware still holds.
                        biosBootOrders[0] = bootOrders[0];
                    }
                }

                // For the root\wmi vendor, lists 1 and 2 are attempted only after list 0 changed;
                // an empty list 0 also counts as unchanged.
                if (Vendor.ToUpper() == "LENOVO" && !primaryOrderChanged)
                {
                    _logging.Info("Skip change of boot order 1 and 2");
                    continueTrying = false;
                }

                if (continueTrying && biosBootOrders[1] != null && biosBootOrders[1].Any())
                {
                    _logging.Info("New boot order 1: " + string.Join(";", biosBootOrders[1]));
                    try
                    {
                        secondaryOrderChanged = ChangeBiosSetting(BiosSecondSetBootProp, biosBootOrders[1], password);
                        if (!secondaryOrderChanged && BiosSecondSetBootAltProp != BiosSecondSetBootProp)
                            secondaryOrderChanged = ChangeBiosSetting(BiosSecondSetBootAltProp, biosBootOrders[1], password);
                    }
                    catch (Exception ex)
                    {
                        var ErrorMessage = string.Empty;
                        var StackTrace = string.Empty;
                        while (ex != null)
                        {
                            ErrorMessage += ex.Message + Environment.NewLine;
                            ErrorMessage += "-------------" + Environment.NewLine;
                            StackTrace += ex.StackTrace + Environment.NewLine;
                            StackTrace += "-------------" + Environment.NewLine;
                            ex = ex.InnerException;
                        }

                        _logging.Error("Error changing boot order 1: " + ErrorMessage + "\nStack trace: " + StackTrace);
                    }

                    if (!secondaryOrderChanged)
                    {
                        _logging.Error("Boot order 1 not changed");
                        biosBootOrders[1] = bootOrders[1];
                    }
                }

                if (continueTrying && biosBootOrders[2] != null && biosBootOrders[2].Any())
                {
                    _logging.Info("New boot order 2: " + string.Join(";", biosBootOrders[2]));
                    try
                    {
                        tertiaryOrderChanged = ChangeBiosSetting(BiosThirdSetBootProp, biosBootOrders[2], password);
                        if (!tertiaryOrderChanged && BiosThirdSetBootAltProp != BiosThirdSetBootProp)
                            tertiaryOrderChanged = ChangeBiosSetting(BiosThirdSetBootAltProp, biosBootOrders[2], password);
                    }
                    catch (Exception ex)
                    {
                        var ErrorMessage = string.Empty;
                        var StackTrace = string.Empty;
                        while (ex != null)
                        {
                            ErrorMessage += ex.Message + Environment.NewLine;
                            ErrorMessage += "-------------" + Environment.NewLine;
                            StackTrace += ex.StackTrace + Environment.NewLine;
                            StackTrace += "-------------" + Environment.NewLine;
                            ex = ex.InnerException;
                        }

                        _logging.Error("Error changing boot order 2: " + ErrorMessage + "\nStack trace: " + StackTrace);
                    }

                    if (!tertiaryOrderChanged)
                    {
                        _logging.Error("Boot order 2 not changed");
                        biosBootOrders[2] = bootOrders[2];
                    }
                }

                var updated = DateTime.Now;

                var updatedAd = false;
                var retry = 0;
                // After any change, all three lists are joined with the vendor separator and saved
                // with both timestamps; a null list keeps its stored string.
                if (primaryOrderChanged || secondaryOrderChanged || tertiaryOrderChanged)
                {
                    var primaryOrderStr = biosBootOrders[0] != null ? string.Join(BiosBootSeparator.ToString(), biosBootOrders[0]) : biosSettings.FirstBootOrderSetting;
                    var secondaryOrderStr = biosBootOrders[1] != null ? string.Join(BiosBootSeparator.ToString(), biosBootOrders[1]) : biosSettings.SecondBootOrderSetting;
                    var thirdOrderStr = biosBootOrders[2] != null ? string.Join(BiosBootSeparator.ToString(), biosBootOrders[2]) : biosSettings.ThirdBootOrderSetting;

                    biosSettings.FirstBootOrderSetting = primaryOrderStr;
                    biosSettings.SecondBootOrderSetting = secondaryOrderStr;
                    biosSettings.ThirdBootOrderSetting = thirdOrderStr;
                    biosSettings.Vendor = Vendor;

                    biosSettings.BootOrderLastResultTimeStamp = updated;
                    biosSettings.BootOrderLastSuccessResultTimeStamp = updated;

                    var settingsWithBootOrder = JsonConvert.SerializeObject(biosSettings);

                    while (retry < Constants.RetiresToReportAD)
                    {
                        try
                        {
                            var savedComputer = _activeDirectoryUtils.SetSettings(computer.ComputerName, settingsWithBootOrder);

                            if (savedComputer != null)
                            {
                                computer = savedComputer;
                                _logging.Info($"Boot order saved in AD:\n{computer}");
                                updatedAd = true;
                                break;
                            }
                        }
                        catch
                        {
                            _logging.Error("Error saving boot order in AD");
                        }

                        retry++;
                        Thread.Sleep(Constants.TimeToSleep);
                    }
                }
                else
                {
                    // With no change, only the attempt timestamp moves forward, which still makes
                    // HasBeenRestarted wait for the next system start before retrying.
                    biosSettings.Vendor = Vendor;
                    biosSettings.BootOrderLastResultTimeStamp = updated;

                    var settingsNoBootOrder = JsonConvert.SerializeObject(biosSettings);

                    while (retry < Constants.RetiresToReportAD)
                    {
                        try
                        {
                            var savedComputer = _activeDirectoryUtils.SetSettings(computer.ComputerName, settingsNoBootOrder);

                            if (savedComputer != null)
                            {
                                computer = savedComputer;
                                _logging.Info($"Boot order result saved in AD:\n{computer}");
                                updatedAd = true;
                                break;
                            }
                        }
                        catch
                        {
                            _logging.Error("Error saving boot order result in AD");
                        }

                        retry++;
                        Thread.Sleep(Constants.TimeToSleep);
                    }
                }
                // The registry copy is written only after AD accepted the same timestamp, which
                // keeps the pair consistent for IsADInformationValid.
                if (updatedAd)
                    RegKeys.SetBoardgentRegistrySetting("OrderLastResultTimeStampLocal", updated.ToString("yyyy-MM-dd HH:mm:ss"), "\\Bios");
            }
            catch (Exception ex)
            {
                var ErrorMessage = string.Empty;
                var StackTrace = string.Empty;
                while (ex != null)
                {
                    ErrorMessage += ex.Message + Environment.NewLine;
                    ErrorMessage += "-------------" + Environment.NewLine;
                    StackTrace += ex.StackTrace + Environment.NewLine;
                    StackTrace += "-------------" + Environment.NewLine;
                    ex = ex.InnerException;
                }

                _logging.Error("Error: " + ErrorMessage + "\nStack trace: " + StackTrace);
            }
        }

        /// <summary>
        /// Turns a stored boot-order string into display items, listing excluded devices after the
        /// ordered ones as "Excluded-" plus the name; any vendor string other than the three
        /// throws.
        /// </summary>
        public List<string> GetBootOrderFromString(string vendor, string bootOrder)
        {
            var result = new List<string>();

            string[] orders;
            string[] excluded;
            var currentVendor = vendor.ToUpper();
            switch (currentVendor)
            {
                case "DELL INC.":
                    // DCIM items are ':' separated with '-' separated fields, and with three or
                    // more fields the third decides: "Disk-3-1" gives "Disk - Disabled",
                    // "Disk-3-0" gives "Disk - Enabled", and "Disk" stays "Disk". A non-numeric
                    // third field makes int.Parse throw.
                    var parts = bootOrder.Split(':');

                    for (var i = 0; i < parts.Length; i++)
                    {
                        var separated = parts[i].Split('-');
                        if (separated.Length > 2)
                        {
                            if (int.Parse(separated[2]) > 0)
                            {
                                result.Add(separated[0] + " - Disabled");
                            }
                            else
                            {
                                result.Add(separated[0] + " - Enabled");
                            }
                        }
                        else
                        {
                            result.Add(separated[0]);
                        }
                    }
                    break;
                case "LENOVO":
                    // The part before ';' is the order, and the bracketed part after it is
                    // unwrapped and its first piece skipped. With ':' as
                    // Constants.LenovoBootSeparator, "A:B;[Excluded from boot order:C:D]" gives A,
                    // B, Excluded-C, Excluded-D, and the skipped piece is the marker text.
                    orders = bootOrder.Split(';');
                    result.AddRange(orders[0].Split(Constants.LenovoBootSeparator));
                    if (orders.Count() > 1)
                    {
                        orders[1] = orders[1].Replace("[", "").Replace("]", "");
                        foreach (var exclusion in orders[1].Split(Constants.LenovoBootSeparator).Skip(1))
                        {
                            result.Add("Excluded-" + exclusion);
                        }
                    }
                    break;
                case "HP":
                case "HEWLETT-PACKARD":
                    // Items ending with the exclusion suffix are listed last, in their original
                    // order, with the suffix removed.
                    var bcParts = bootOrder.Split(Constants.HPBootSeparator);
                    orders = (from x in bcParts where !x.EndsWith(Constants.HPExcludedFromBiosBoot) select x).ToArray();
                    excluded = (from x in bcParts where x.EndsWith(Constants.HPExcludedFromBiosBoot) select x.Replace(Constants.HPExcludedFromBiosBoot, "")).ToArray();
                    result.AddRange(orders);
                    foreach (var exclusion in excluded)
                    {
                        result.Add("Excluded-" + exclusion);
                    }
                    break;
                default:
                    throw new Exception("Invalid vendor");
            }

            return result;
        }

        /// <summary>
        /// The password counts as expired when either the AD expiry or the policy age has passed,
        /// but only once the system has restarted since the last password attempt.
        /// </summary>
        private bool IsBiosPasswordExpired(Computer computer, int? passwordValidDays = null)
        {
            // With no AD expiry the time stays at MinValue, which always lies in the past, so that
            // check reports expired.
            var expirationTime = DateTime.MinValue;
            if (!String.IsNullOrWhiteSpace(computer.PasswordExpires))
                expirationTime = DateTimeHelper.StringtoDateTime(DateTimeHelper.UnixtoString(double.Parse(computer.PasswordExpires)));

            var biosSettings = JsonConvert.DeserializeObject<ComputerBiosSettings>(computer.Settings ?? string.Empty);

            // Unlike in the public methods, unreadable settings here mean not expired, so no
            // rotation happens.
            if (biosSettings == null)
            {
                _logging.Error("Error reading current computer settings");
                return false;
            }

            if (passwordValidDays == null)
                passwordValidDays = (int?)RegKeys.GetBoardgentRegistrySetting("PasswordAgeDays", "\\Bios") ?? Constants.PasswordAgeDaysDefaultValue;

            var policyExpirationTime = DateTime.MinValue;
            // The policy age counts from the last success, else from the last attempt, else from
            // MinValue, which is always expired. For example, a last success 30 days ago with a
            // 90-day age gives an expiry 60 days from now, so the password is not expired.
            if (biosSettings.LastSuccessResultTimeStamp.CompareTo(DateTime.MinValue) != 0)
            {
                policyExpirationTime = biosSettings.LastSuccessResultTimeStamp.AddDays(passwordValidDays.Value);
            }
            else if (biosSettings.LastResultTimeStamp.CompareTo(DateTime.MinValue) != 0)
            {
                policyExpirationTime = biosSettings.LastResultTimeStamp.AddDays(passwordValidDays.Value);
            }

            var isExpired = expirationTime.CompareTo(DateTime.Now) < 0;
            var isPolicyExpired = policyExpirationTime.CompareTo(DateTime.Now) < 0;
            _logging.Info($"BIOS Expiration Time: {expirationTime}, expired: {isExpired}");
            _logging.Info($"BIOS Policy Expiration Time: {policyExpirationTime}, expired: {isPolicyExpired}");

            // HasBeenRestarted is asked about the password only, so it compares the system start
            // with LastResultTimeStamp alone.
            return (isExpired || isPolicyExpired) && HasBeenRestarted(biosSettings, true, false);
        }

        /// <summary>
        /// Changes the firmware password from oldPassword to newPassword and returns success
        /// together with the firmware's answer; exceptions are logged and reported as (false,
        /// "Unexpected error") rather than thrown.
        /// </summary>
        private Tuple<bool, string> ChangeBiosPassword(string oldPassword, string newPassword)
        {
            // An empty new password returns at once without touching the firmware.
            if (String.IsNullOrEmpty(newPassword))
                return new Tuple<bool, string>(false, "Error generating password");

            var result = new Tuple<bool, string>(false, "Unexpected error");
            try
            {
                var managementScope = new ManagementScope(NameSpace);
                using (var searcher = new ManagementObjectSearcher(managementScope, new SelectQuery($"SELECT * FROM {PasswordQueryTable}")))
                {
                    using (var collection = searcher.Get())
                    {
                        foreach (ManagementObject manObj in collection)
                        {
                            var settingsSetterMet = manObj.GetMethodParameters(BiosPasswordMethod);

                            var currentVendor = Vendor.ToUpper();
                            switch (currentVendor)
                            {
                                case "DELL INC.":
                                    // DCIM: the password attribute name and the new value go as
                                    // one-element arrays, authorised by the old password.
                                    settingsSetterMet[BiosNameParameter] = new[] { BiosPasswordSubMethod };
                                    settingsSetterMet[BiosValueParameter] = new[] { newPassword };
                                    settingsSetterMet[BiosPasswordParameter] = oldPassword;
                                    break;
                                case "LENOVO":
                                    // root\wmi: both passwords go in one text parameter, as in
                                    // "pap,old,new,ascii,us;".
                                    settingsSetterMet[BiosPasswordParameter] = string.Format(BiosPasswordAction, oldPassword, newPassword);
                                    break;
                                case "HP":
                                case "HEWLETT-PACKARD":
                                    // instrumentedBIOS: the setting name is the password setting,
                                    // and both passwords are wrapped in the encoding tag, such as
                                    // "<utf-16/>old" and "<utf-16/>new"; with "kbd", each password
                                    // is first converted through TextHelper.StringToKBD.
                                    settingsSetterMet[BiosNameParameter] = BiosPasswordSubMethod;

                                    var supportedEncoding = GetHpPasswordSupportedEncoding();

                                    switch (supportedEncoding)
                                    {
                                        case "utf-16":
                                            settingsSetterMet[BiosPasswordParameter] = string.Format(BiosPasswordAction, supportedEncoding, oldPassword);
                                            settingsSetterMet[BiosValueParameter] = string.Format(BiosPasswordAction, supportedEncoding, newPassword);
                                            break;
                                        case "kbd":
                                            settingsSetterMet[BiosPasswordParameter] = string.Format(BiosPasswordAction, supportedEncoding, TextHelper.StringToKBD(oldPassword));
                                            settingsSetterMet[BiosValueParameter] = string.Format(BiosPasswordAction, supportedEncoding, TextHelper.StringToKBD(newPassword));
                                            break;
                                        default:
                                            // With any encoding other than the two known ones,
                                            // including none found, the firmware call is never
                                            // made.
                                            return new Tuple<bool, string>(false, "No supported encoding in HP BIOS");
                                    }
                                    break;
                                default:
                                    throw new Exception("Invalid vendor");
                            }

                            // The object is disposed right after the call, and the separate
                            // response object is read afterwards.
                            var response = manObj.InvokeMethod(BiosPasswordMethod, settingsSetterMet, null);
                            manObj.Dispose();

                            var biosResponse = response[BiosOperationReturnParameter]?.ToString();
                            // biosResponse may be null if the return parameter is missing, and the
                            // ToLower call then throws into the catch below, giving "Unexpected
                            // error".
                            if (!BiosSuccessStatus.Any(x => x.Equals(biosResponse.ToLower())))
                                return new Tuple<bool, string>(false, biosResponse);


                            // Only the DCIM vendor goes on to check a per-attribute result; the
                            // other vendors return after the first object.
                            if (Vendor.ToUpper() != "DELL INC.")
                                return new Tuple<bool, string>(true, biosResponse);


                            // A missing SetResult gives null, which is not a success code, so the
                            // DCIM result becomes "\2"; an empty array gives "0". Unlike
                            // TestBiosPassword, this method does not accept an empty result.
                            var parameters = (UInt32[])response[BiosReturnParameter];
                            var changeResult = parameters?.FirstOrDefault().ToString();

                            if (BiosSuccessStatus.Any(x => x.Equals(changeResult)))
                                result = new Tuple<bool, string>(true, changeResult);
                            else
                                result = new Tuple<bool, string>(false, changeResult + "\\2");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure inside the try is reported with this same text, and the details go
                // only to the log.
                result = new Tuple<bool, string>(false, "Unexpected error");
                var ErrorMessage = string.Empty;
                var StackTrace = string.Empty;
                while (ex != null)
                {
                    ErrorMessage += ex.Message + Environment.NewLine;
                    ErrorMessage += "-------------" + Environment.NewLine;
                    StackTrace += ex.StackTrace + Environment.NewLine;
                    StackTrace += "-------------" + Environment.NewLine;
                    ex = ex.InnerException;
                }

                _logging.Error($"Error calling BIOS: {ErrorMessage}\n\nStack trace: {StackTrace}");
            }

            return result;
        }

        /// <summary>
        /// Finds the settings object named after the password setting and returns its first
        /// non-blank SupportedEncoding entry. The result is "" when no such setting exists and null
        /// when the property is null or all blank, and the callers treat both as unsupported.
        /// </summary>
        private string GetHpPasswordSupportedEncoding()
        {
            var result = string.Empty;
            var managementScope = new ManagementScope(NameSpace);

            using (var searcher = new ManagementObjectSearcher(managementScope, new SelectQuery($"SELECT * FROM {GetSettingsQueryTable}")))
            {
                using (var collection = searcher.Get())
                {
                    foreach (var manObj in collection)
                    {
                        var currentSetting = manObj[BiosCurrentSettingProp]?.ToString();

                        if (currentSetting != null && currentSetting.Equals(BiosPasswordSubMethod))
                        {
                            result = ((string[])manObj["SupportedEncoding"])?.Where(x => !string.IsNullOrWhiteSpace(x)).FirstOrDefault();
                            break;
                        }
                        // Objects passed over are disposed, and the loop stops at the matching
                        // one.
                        manObj.Dispose();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Writes one boot list under the given setting name and returns true only when the
        /// firmware accepts it (for the root\wmi vendor, only once the save call also succeeds);
        /// WMI exceptions are not caught here.
        /// </summary>
        private bool ChangeBiosSetting(string setting, List<string> value, string password)
        {
            // A null list returns false without touching the firmware.
            if (value == null)
                return false;

            var result = false;
            var managementScope = new ManagementScope(NameSpace);

            // Prepare settings in WMI
            using (var searcher = new ManagementObjectSearcher(managementScope, new SelectQuery($"SELECT * FROM {SetSettingsQueryTable}")))
            {
                using (var collection = searcher.Get())
                {
                    foreach (ManagementObject manObj in collection)
                    {
                        var settingsSetterMet = manObj.GetMethodParameters(BiosSetSettingsMethod);
                        var currentValue = string.Empty;

                        string currentVendor = Vendor.ToUpper();
                        switch (currentVendor)
                        {
                            // The DCIM class has one object per boot list; setting "1" keeps only
                            // the object whose path ends in 1 followed by a quote.
                            case "DELL INC.":
                                // There are many of them, get the right one
                                if (!manObj.Path.Path.EndsWith(setting + "\""))
                                {
                                    continue;
                                }

                                // Each item's last '-' field is its component index, so "Disk-2-5"
                                // looks for the component path ending in 5 and a quote; an index
                                // with no match adds a null entry.
                                var source = GetBootOrdersDell(int.Parse(setting));
                                var fullValue = new List<object>();
                                foreach (String item in value)
                                {
                                    var index = item.Split(BiosBootSeparatorAlt).Last();
                                    var componentPaths = source.Keys.Cast<Object>().ToList();
                                    fullValue.Add(componentPaths.FirstOrDefault(x => x.ToString().EndsWith(index + "\"")));
                                }

                                settingsSetterMet[BiosBootParameter] = fullValue.ToArray();
                                settingsSetterMet[BiosPasswordParameter] = password;

                                break;
                            case "LENOVO":
                                // The items joined with ':' become the value inside
                                // "setting,value,password,ascii,us;".
                                currentValue = string.Join(BiosBootSeparator.ToString(), value);
                                settingsSetterMet[BiosPasswordParameter] = string.Format(BiosSetSettingsAction, setting, currentValue, password);
                                break;
                            case "HP":
                            case "HEWLETT-PACKARD":
                                // The setting name, the encoded password and the comma-joined
                                // items fill three separate parameters; without a known encoding
                                // nothing is written.
                                settingsSetterMet[BiosNameParameter] = setting;

                                var supportedEncoding = GetHpPasswordSupportedEncoding();
                                switch (supportedEncoding)
                                {
                                    case "utf-16":
                                        settingsSetterMet[BiosPasswordParameter] = string.Format(BiosPasswordAction, supportedEncoding, password);
                                        break;
                                    case "kbd":
                                        settingsSetterMet[BiosPasswordParameter] = string.Format(BiosPasswordAction, supportedEncoding, TextHelper.StringToKBD(password));
                                        break;
                                    default:
                                        return false;
                                }

                                currentValue = string.Join(BiosBootSeparator.ToString(), value);
                                settingsSetterMet[BiosValueParameter] = currentValue;
                                break;
                            default:
                                throw new Exception("Invalid vendor");
                        }

                        var changeResult = manObj.InvokeMethod(BiosSetSettingsMethod, settingsSetterMet, null);
                        var operationResult = changeResult[BiosOperationReturnParameter]?.ToString();

                        // The answer is lowercased before the lookup, so text success codes must
                        // be lowercase to match.
                        if (BiosSuccessStatus.Any(x => x.Equals(operationResult.ToLower())))
                            result = true;

                        manObj.Dispose();

                        // Only when Vendor equals the root\wmi vendor's uppercase string exactly
                        // does the loop go on to further objects and the save step below; any
                        // other value returns this first object's result.
                        if (Vendor != "LENOVO")
                            return result;

                    }
                }
            }

            // In Lenovo we need to save setting in another step
            if (result)
            {
                // The save is authorised by the password alone; the first object whose save
                // succeeds returns true, and if none does, the method returns false even though
                // the write itself was accepted.
                using (var searcher = new ManagementObjectSearcher(managementScope, new SelectQuery($"SELECT * FROM {SaveQueryTable}")))
                {
                    using (var collection = searcher.Get())
                    {
                        foreach (ManagementObject manObj in collection)
                        {
                            var settingsSetterMet = manObj.GetMethodParameters(BiosSaveSettingsMethod);
                            settingsSetterMet[BiosPasswordParameter] = string.Format(BiosSaveSettingsAction, password);

                            var changeResult = manObj.InvokeMethod(BiosSaveSettingsMethod, settingsSetterMet, null);

                            var operationResult = changeResult[BiosOperationReturnParameter] as string;

                            manObj.Dispose();
                            if (BiosSuccessStatus.Any(x => x.Equals(operationResult.ToLower())))
                                return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Lists every setting as "Setting: " plus its text: the root\wmi text already holds
        /// "name,value", the DCIM text holds only the display name, and the instrumentedBIOS text
        /// gets ": " and its value appended.
        /// </summary>
        private List<string> ListBiosSettings()
        {
            var result = new List<string>();
            var managementScope = new ManagementScope(NameSpace);

            using (var searcher = new ManagementObjectSearcher(managementScope, new SelectQuery($"SELECT * FROM {GetSettingsQueryTable}")))
            {
                using (var collection = searcher.Get())
                {
                    foreach (var manObj in collection)
                    {
                        var currentSetting = manObj[BiosCurrentSettingProp]?.ToString();

                        if (!string.IsNullOrWhiteSpace(currentSetting))
                        {
                            string currentVendor = Vendor.ToUpper();
                            switch (currentVendor)
                            {
                                case "LENOVO":
                                case "DELL INC.":
                                    result.Add("Setting: " + currentSetting);
                                    break;
                                case "HP":
                                case "HEWLETT-PACKARD":
                                    var value = manObj[BiosValueSettingProp]?.ToString();
                                    result.Add("Setting: " + currentSetting + ": " + value);
                                    break;
                                default:
                                    throw new Exception("Invalid vendor");
                            }

                        }
                        manObj.Dispose();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Lists the class names defined in the given namespace path by querying meta_class and
        /// reading each object's __CLASS.
        /// </summary>
        private List<string> ListClasses(string name)
        {
            var names = new List<string>();

            var managementScope = new ManagementScope(name);
            var searcher = new ManagementObjectSearcher(managementScope, new SelectQuery("SELECT * FROM meta_class"));

            foreach (var manObj in searcher.Get())
            {
                names.Add(manObj["__CLASS"].ToString());
            }

            return names;
        }

        /// <summary>
        /// Reads the three boot lists, at indexes 0, 1 and 2, from the settings class; a list with
        /// nothing found stays empty, and the method returns null when a root\wmi list reports "bad
        /// device type".
        /// </summary>
        public List<string>[] GetBootOrders()
        {
            var result = new List<string>[] { new List<string>(), new List<string>(), new List<string>() };
            var managementScope = new ManagementScope(NameSpace);

            using (var searcher = new ManagementObjectSearcher(managementScope, new SelectQuery($"SELECT * FROM {GetSettingsQueryTable}")))
            {
                using (var collection = searcher.Get())
                {
                    foreach (var manObj in collection)
                    {
                        // -1 means the setting is not a boot list.
                        var type = -1;
                        var currentSetting = manObj[BiosCurrentSettingProp]?.ToString();

                        if (!string.IsNullOrWhiteSpace(currentSetting))
                        {
                            string currentVendor = Vendor.ToUpper();
                            switch (currentVendor)
                            {
                                case "DELL INC.":
                                    // A value ending in ":A-2:B-4" gives list type 2 and order 4;
                                    // int.Parse throws on a non-numeric tail, which ends the whole
                                    // read.
                                    var settingValue = manObj[BiosValueSettingProp]?.ToString();

                                    if (string.IsNullOrWhiteSpace(settingValue))
                                        break;

                                    var parts = settingValue.Split(BiosBootSeparator);

                                    var legacyBootOrder = int.Parse(parts.Last().Split(BiosBootSeparatorAlt).Last() ?? "-1");
                                    var bootListType = int.Parse(parts[parts.Length - 2].Split(BiosBootSeparatorAlt).Last() ?? "-1");

                                    // Values without "UEFI" all go to list 0; the others go to
                                    // list 1 or 2 only when the type is 1 or 2 and the order is
                                    // not negative. Each entry is "ElementName-order", such as
                                    // "Disk-4".
                                    if (!settingValue.Contains("UEFI"))
                                    {
                                        result[0].Add(currentSetting + BiosBootSeparatorAlt + legacyBootOrder);
                                    }
                                    else
                                    {
                                        if (legacyBootOrder < 0 || bootListType < 1 || bootListType >= 3)
                                            break;

                                        result[bootListType].Add(currentSetting + BiosBootSeparatorAlt + legacyBootOrder);
                                    }
                                    break;
                                case "LENOVO":
                                    // Prefix matching is needed because the setting text starts
                                    // with the name and continues with ",value".
                                    if (currentSetting.StartsWith(BiosPrimaryBootOrderProp) || currentSetting.StartsWith(BiosPrimaryBootOrderAltProp))
                                    {
                                        type = 0;
                                    }
                                    else if (currentSetting.StartsWith(BiosSecondBootOrderProp) || currentSetting.StartsWith(BiosSecondBootOrderAltProp))
                                    {
                                        type = 1;
                                    }
                                    else if (currentSetting.StartsWith(BiosThirdBootOrderProp) || currentSetting.StartsWith(BiosThirdBootOrderAltProp))
                                    {
                                        type = 2;
                                    }

                                    if (type < 0)
                                        break;

                                    // The text between the first and second commas holds the
                                    // value: the part before ';' is the order and the part after
                                    // it is the bracketed exclusion list. "Boot
                                    // Order,A:B;[Excluded from boot order:C]" gives [A, B, C],
                                    // with excluded devices after the ordered ones so that they
                                    // can be reordered too.
                                    var mainParts = currentSetting.Split(',')[1].Split(';');
                                    var mainValue = mainParts[0];
                                    result[type] = mainValue.Split(BiosBootSeparator).Select(x => x.Trim()).ToList();

                                    if (mainParts.Count() > 1 && !string.IsNullOrWhiteSpace(mainParts[1]))
                                    {
                                        var excluded = mainParts[1].Replace("[" + BiosExcludeFromBoot, string.Empty).Replace("]", string.Empty);
                                        result[type].AddRange(excluded.Split(BiosBootSeparator).Select(x => x.Trim()).ToList());
                                    }

                                    // A single "bad device type" item, in any letter case,
                                    // invalidates the whole read.
                                    if (result[type].Any(x => x.ToLower().Equals("bad device type")))
                                    {
                                        return null;
                                    }
                                    break;
                                case "HP":
                                case "HEWLETT-PACKARD":
                                    var value = manObj[BiosValueSettingProp]?.ToString();

                                    if (!string.IsNullOrWhiteSpace(value))
                                    {
                                        // Items are trimmed and the " Disabled" suffix is removed,
                                        // so "A, B Disabled" reads as [A, B] and disabled devices
                                        // can be chosen again by the registry order.
                                        if (currentSetting.Equals(BiosPrimaryBootOrderProp) || currentSetting.Equals(BiosPrimaryBootOrderAltProp))
                                            result[0] = value.Split(BiosBootSeparator).Select(x => x.Trim().Replace(BiosExcludeFromBoot, string.Empty)).ToList();

                                        if (currentSetting.Equals(BiosSecondBootOrderProp) || currentSetting.Equals(BiosSecondBootOrderAltProp))
                                            result[1] = value.Split(BiosBootSeparator).Select(x => x.Trim().Replace(BiosExcludeFromBoot, string.Empty)).ToList();
                                    }
                                    break;
                                default:
                                    throw new Exception("Invalid vendor");
                            }
                        }

                        manObj.Dispose();
                    }
                }
            }

            // DCIM lists are rebuilt from the ordered components. For each component of the list's
            // type, the component index (the last ':' field of its path) is matched to the first
            // read entry whose tail it contains, giving "name-sequence-index"; entry "Disk-7" with
            // sequence 2 and index 7 gives "Disk-2-7".
            if (Vendor.ToUpper() == "DELL INC.")
            {
                for (var index = 0; index < result.Count(); index++)
                {
                    var source = GetBootOrdersDell(index);
                    var values = result[index].ToList();

                    result[index] = new List<string>();

                    // Entries follow the enumeration order of the components, not their sequence
                    // numbers, and read entries with no matching component are dropped.
                    for (var i = 0; i < source.Count; i++)
                    {
                        var id = source.Keys.Cast<Object>().ToList()[i].ToString();
                        var componentIndex = id.Split(BiosBootSeparator).LastOrDefault();

                        var order = source.Values.Cast<Int32>().ToList()[i];

                        var namePart = values.FirstOrDefault(x => componentIndex.Contains(x.Split(BiosBootSeparatorAlt).LastOrDefault()));

                        result[index].Add(namePart.Split(BiosBootSeparatorAlt).FirstOrDefault() + BiosBootSeparatorAlt + order + BiosBootSeparatorAlt + namePart.Split(BiosBootSeparatorAlt).LastOrDefault());
                    }
                }
            }


            return result;
        }

        /// <summary>
        /// Maps component paths to their AssignedSequence numbers in enumeration order: type 0
        /// takes paths without "UEFI", and types 1 and 2 take paths containing "BootListType-"
        /// followed by the type.
        /// </summary>
        private OrderedDictionary GetBootOrdersDell(int type)
        {
            var result = new OrderedDictionary();

            // Here $Vendor is Dell
            var managementScope = new ManagementScope(NameSpace);
            using (var searcher = new ManagementObjectSearcher(managementScope, new SelectQuery($"SELECT * FROM {SaveQueryTable}")))
            {
                using (var collection = searcher.Get())
                {
                    // id-pathType-index-
                    foreach (var manObj in collection)
                    {
                        var id = manObj["PartComponent"];
                        var order = manObj["AssignedSequence"]?.ToString();
                        if (id != null)
                        {
                            if (type >= 1 && id.ToString().Contains("BootListType-" + type))
                            {
                                // Add throws on a repeated path, and int.Parse throws when the
                                // sequence is missing or not numeric.
                                result.Add(id, int.Parse(order));
                            }
                            else if (type == 0 && !id.ToString().Contains("UEFI"))
                            {
                                result.Add(id, int.Parse(order));
                            }
                        }
                        manObj.Dispose();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Rebuilds a boot-order string from display items, the reverse of GetBootOrderFromString
        /// for the root\wmi and instrumentedBIOS vendors; other vendors get "". For root\wmi, [A,
        /// Excluded-C, B] gives "A:B;[Excluded from boot order:C]"; for instrumentedBIOS, [A,
        /// Excluded-C] gives "A,C Disabled".
        /// </summary>
        private string GetBootorderFormatted(IEnumerable<string> bootItems, string vendor)
        {
            var result = string.Empty;

            var bootOrder = new List<string>();
            var bootOrderExcluded = new List<string>();

            var orderStr = string.Empty;
            var excludedOrderStr = string.Empty;
            var currentVendor = vendor.ToUpper();
            switch (currentVendor)
            {
                case "LENOVO":
                    bootOrder = (from x in bootItems
                                 where !x.Contains("Excluded-")
                                 select x).ToList();
                    bootOrderExcluded = (from x in bootItems
                                         where x.Contains("Excluded-")
                                         select x).ToList();
                    orderStr = string.Join(BiosBootSeparator.ToString(), bootOrder);
                    excludedOrderStr = ";[" + BiosExcludeFromBoot + string.Join(":", bootOrderExcluded.Select(x => x.Replace("Excluded-", ""))) + "]";
                    break;
                case "HP":
                case "HEWLETT-PACKARD":
                    bootOrder = (from x in bootItems
                                 select x.Contains("Excluded-") ? x.Replace("Excluded-", "") + BiosExcludeFromBoot : x).ToList();
                    orderStr = string.Join(BiosBootSeparator.ToString(), bootOrder);
                    break;
            }

            result = orderStr;
            // The bracketed part is added only when there are excluded items, so a list without
            // them stays a plain joined list.
            if (bootOrderExcluded.Count > 0)
                result += excludedOrderStr;

            return result;
        }

        /// <summary>
        /// Changes the object passed in and returns it; the expiry is local time now plus days,
        /// written as "yyyy-MM-dd HH:mm:ss", so zero days gives an expiry of now.
        /// </summary>
        private Computer SetComputerPasswordAndDate(Computer computer, string newPassword, int days)
        {
            computer.Password = newPassword;
            computer.PasswordExpires = DateTime.Now.AddDays(days).ToString("yyyy-MM-dd HH:mm:ss");

            return computer;
        }

        /// <summary>
        /// Tells whether the system started strictly after the recorded change timestamps: the
        /// password timestamp always counts, and the boot-order one counts only when
        /// toChangeBootOrder is set. Null settings give true, and no flag or no readable start time
        /// gives false. Start 08:00, last password 07:00 and last boot order 09:00 give true for a
        /// password change and false for a boot-order change.
        /// </summary>
        private bool HasBeenRestarted(ComputerBiosSettings settings, bool toChangePassword, bool toChangeBootOrder)
        {
            if (settings != null)
            {
                if (!toChangePassword && !toChangeBootOrder)
                    return false;

                var systemStart = _biosUtils.GetSystemStartDate();
                if (!systemStart.Item1)
                    return false;

                var lastPassword = DateTime.MinValue;

                // A MinValue timestamp stays MinValue, so any start time lies after it.
                if (settings.LastResultTimeStamp.CompareTo(DateTime.MinValue) != 0)
                    lastPassword = settings.LastResultTimeStamp;

                var lastBootOrder = DateTime.MinValue;

                if (settings.BootOrderLastResultTimeStamp.CompareTo(DateTime.MinValue) != 0)
                    lastBootOrder = settings.BootOrderLastResultTimeStamp;

                _logging.Info($"Start time: {systemStart.Item2}");
                _logging.Info($"Last BIOS password change: {lastPassword}");
                _logging.Info($"Has restarted since last BIOS password change: {systemStart.Item2.CompareTo(lastPassword) > 0}");
                if (toChangeBootOrder)
                {
                    _logging.Info($"Last boot order change: {lastBootOrder}");
                    _logging.Info($"Has restarted since last boot order change: {systemStart.Item2.CompareTo(lastBootOrder) > 0}");
                }

                var result = systemStart.Item2.CompareTo(lastPassword) > 0;
                if (result && toChangeBootOrder)
                {
                    result = systemStart.Item2.CompareTo(lastBootOrder) > 0;
                }

                return result;
            }

            return true;
        }

        /// <summary>
        /// Appends a diagnostic report to results: the registry values, both raw and with defaults
        /// applied; the computer fields, with the password shown only as present or absent; the
        /// parsed expiry; and the outcome of two AD writes.
        /// </summary>
        public void Test(Computer computer, ref string results)
        {
            results += "-------------------------- " + Environment.NewLine;

            var passwordAdminEnabled = (int?)RegKeys.GetBoardgentRegistrySetting("BiosAdmPwdEnabled", "");
            results += string.Format("Windows local admin magenement enable Regkey : {0} {1}", passwordAdminEnabled, Environment.NewLine);

            var passwordFeatureEnabled = (int?)RegKeys.GetBoardgentRegistrySetting("ManageBiosAndUEFI", "\\Bios");
            results += string.Format("Manage Boot Regkey : {0} {1}", passwordFeatureEnabled, Environment.NewLine);

            var length = (int?)RegKeys.GetBoardgentRegistrySetting("PasswordLength", "\\Bios");
            results += string.Format("Password Length Regkey : {0} {1}", length, Environment.NewLine);

            var complexity = (int?)RegKeys.GetBoardgentRegistrySetting("PasswordComplexity", "\\Bios");
            results += string.Format("Password complexity Regkey : {0} {1}", complexity, Environment.NewLine);

            var days = (int?)RegKeys.GetBoardgentRegistrySetting("PasswordAgeDays", "\\Bios");
            results += string.Format("Password age days Regkey : {0} {1}", days, Environment.NewLine);

            // The same defaults as the working paths, so the report shows the values those paths
            // would use.
            var pwdEnabled = passwordAdminEnabled.GetValueOrDefault() != 0;
            var complexityValue = complexity ?? Constants.PasswordComplexityDefaultValue;
            var lengthValue = length ?? Constants.PasswordLengthDefaultValue;
            var daysValue = days ?? Constants.PasswordAgeDaysDefaultValue;
            var bootEnabled = passwordFeatureEnabled.GetValueOrDefault() != 0;

            results += "-------------------------- " + Environment.NewLine;
            results += string.Format("Manage password bios enable : {0} {1}", pwdEnabled, Environment.NewLine);
            results += string.Format("Manage Boot enable : {0} {1}", bootEnabled, Environment.NewLine);
            results += string.Format("Password complexity : {0} {1}", complexityValue, Environment.NewLine);
            results += string.Format("Password Length : {0} {1}", lengthValue, Environment.NewLine);
            results += string.Format("Password age days : {0} {1}", daysValue, Environment.NewLine);
            results += "-------------------------- " + Environment.NewLine;
            results += "Computer Info " + Environment.NewLine;
            results += "Computer-ComputerName : " + computer.ComputerName + " " + Environment.NewLine;
            results += "Computer-Password : " + (string.IsNullOrWhiteSpace(computer.Password) ? "Is null" : "Has value") + " " + Environment.NewLine;
            results += "Computer-PasswordExpires : " + computer.PasswordExpires + " " + Environment.NewLine;
            results += "Computer-Settings : " + computer.Settings + " " + Environment.NewLine;


            results += "-------------------------- " + Environment.NewLine;

            // Only null skips the parse; an empty or non-numeric value makes double.Parse throw to
            // the caller.
            var expirationTime = computer.PasswordExpires == null ? DateTime.MinValue : DateTimeHelper.StringtoDateTime(DateTimeHelper.UnixtoString(double.Parse(computer.PasswordExpires)));

            results += "Expiration time : " + expirationTime.ToString() + " " + Environment.NewLine;


            results += "-------------------------- Report Password " + Environment.NewLine;

            // SetPassword is called with the computer as given, so running the diagnostic writes
            // its password and expiry to AD.
            var passwordResult = _activeDirectoryUtils.SetPassword(computer);

            if (passwordResult != null)
            {

                results += "Computer Info " + Environment.NewLine;
                results += "Computer-ComputerName : " + passwordResult.ComputerName + " " + Environment.NewLine;
                results += "Computer-Password : " + (string.IsNullOrWhiteSpace(passwordResult.Password) ? "Is null" : "Has value") + " " + Environment.NewLine;
                results += "Computer-PasswordExpires : " + passwordResult.PasswordExpires + " " + Environment.NewLine;
                results += "Computer-Settings : " + passwordResult.Settings + " " + Environment.NewLine;

            }
            else
            {
                results += "Computer is null : report to AD failed " + Environment.NewLine;

            }

            results += "-------------------------- Report settings " + Environment.NewLine;

            // Writes the computer's own settings back to AD as part of the diagnostic.
            var settingsResult = _activeDirectoryUtils.SetSettings(computer.ComputerName, computer.Settings);

            if (settingsResult != null)
            {

                results += "Computer Info " + Environment.NewLine;
                results += "Computer-ComputerName : " + settingsResult.ComputerName + " " + Environment.NewLine;
                results += "Computer-Password : " + (string.IsNullOrWhiteSpace(settingsResult.Password) ? "Is null" : "Has value") + " " + Environment.NewLine;
                results += "Computer-PasswordExpires : " + settingsResult.PasswordExpires + " " + Environment.NewLine;
                results += "Computer-Settings : " + settingsResult.Settings + " " + Environment.NewLine;

            }
            else
            {
                results += "Computer is null : report to AD failed " + Environment.NewLine;

            }

        }
    }
}
