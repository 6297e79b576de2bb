/*
 * Rotates a local account's password on this machine and keeps Active Directory in step with it.
 * ChangeAdminPasswordAD reads its policy from the Boardgent registry keys and checks that the AD
 * record agrees with the locally stored timestamp. It acts only when the password has expired,
 * setting a random password through the WinNT provider and writing the outcome into the computer's
 * settings JSON in AD. It then stores the new password on the AD user and reverts the local
 * account to the old password if that write never succeeds. Test reports the same settings as text
 * and calls the AD password save once.
 */
using System;
using System.DirectoryServices;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Tulpep.Boardgent.Utils.Entities;

namespace Tulpep.Boardgent.Utils
{
    public class LapsUtils
    {
        private Logging _logging;
        private ActiveDirectoryUtils _activeDirectoryUtils;
        /// <summary>
        /// Win32 lookup from a binary SID to account and domain names, used only by GetUserNameSid;
        /// SetLastError lets Marshal.GetLastWin32Error read the failure code afterwards.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool LookupAccountSid(
         string lpSystemName,
         [MarshalAs(UnmanagedType.LPArray)]
        byte[] lpSid,
         StringBuilder lpName,
         ref uint cchName,
         StringBuilder lpReferencedDomainName,
         ref uint cchReferencedDomainName,
         out Enums.SID_NAME_USE peUse);

        public LapsUtils(Logging logging, ActiveDirectoryUtils activeDirectoryUtils)
        {
            _logging = logging;
            _activeDirectoryUtils = activeDirectoryUtils;
        }

        public void ChangeAdminPasswordAD(Tuple<User, Computer> adInformation)
        {
            // Both tuple items are dereferenced without checks, so neither may be null.
            var user = adInformation.Item1;
            var computer = adInformation.Item2;

            // A nonzero DWORD enables the feature; a missing value falls back to the default
            // constant.
            var usePasswordAdministration = Convert.ToBoolean((int?)RegKeys.GetBoardgentRegistrySetting("AdmUserPwdEnabled") ?? Constants.EnableLocalAdminDefaultValue);
            _logging.Info("Local Password Administration enabled: " + usePasswordAdministration);
            if (!usePasswordAdministration)
                return;

            // A null Settings is deserialized from an empty string, which yields null and is
            // replaced by a fresh settings object.
            var computerBiosSettings = JsonConvert.DeserializeObject<ComputerBiosSettings>(computer.Settings ?? string.Empty) ?? new ComputerBiosSettings();
            var lastResultTimeStampLocal = (string)RegKeys.GetBoardgentRegistrySetting("PasswordLastResultTimeStampLocal", "\\LocalAdmin");
            var adInformationValid = _activeDirectoryUtils.IsADInformationValid(lastResultTimeStampLocal, computerBiosSettings.AdminLastResultTimeStamp);

            // Any disagreement stops the run before the password is touched, and both timestamps
            // are logged for comparison.
            if (!adInformationValid)
            {
                _logging.Error("The AD information is out of date or invalid.");
                _logging.Info("Local: " + lastResultTimeStampLocal);
                _logging.Info($"AD: {computerBiosSettings.AdminLastResultTimeStamp}");
                return;
            }

            var passwordAgeDays = (int?)RegKeys.GetBoardgentRegistrySetting("PasswordAgeDays", "\\LocalAdmin") ?? Constants.PasswordAgeDaysDefaultValue;
            // Passing the resolved age means IsAdminPasswordExpired does not read the registry a
            // second time.
            if (!IsAdminPasswordExpired(adInformation, passwordAgeDays))
            {
                _logging.Info("Admin Password not expired");
                return;
            }

            _logging.Error("Current Settings: " + TextHelper.ParseComputerSettings(computerBiosSettings));

            // The password currently stored in AD is kept as the rollback target, and a blank one
            // counts as none.
            var rollbackPassword = string.IsNullOrWhiteSpace(user.Password) ? string.Empty : user.Password;
            var adminAccountName = (string)RegKeys.GetBoardgentRegistrySetting("AdminAccountName", "\\LocalAdmin");
            var passwordComplexity = (int?)RegKeys.GetBoardgentRegistrySetting("PasswordComplexity", "\\LocalAdmin") ?? Constants.PasswordComplexityDefaultValue;
            var passwordLength = (int?)RegKeys.GetBoardgentRegistrySetting("PasswordLength", "\\LocalAdmin") ?? Constants.PasswordLengthDefaultValue;
            var newPassword = TextHelper.GetRandomAlphanumericString(passwordLength, passwordComplexity);

            // Only null triggers the SID lookup: blank registry strings already come back as null
            // from GetPolicyValue, and the lookup itself may return an empty name.
            if (adminAccountName == null)
            {
                adminAccountName = GetUserNameSid();
            }

            _logging.Info("Local Admin account: " + adminAccountName);
            // ChangePassword catches its own errors and reports them in Item1, so a failed change
            // still falls through to the AD report below.
            var result = ChangePassword(newPassword, adminAccountName);

            // One timestamp is shared by the AD record and the local registry copy, so the next
            // run's validity check sees equal values.
            var currentResultTimeStampUtc = DateTime.Now;
            computerBiosSettings.AdminLastResult = result.Item1.ToString();
            computerBiosSettings.AdminLastResultTimeStamp = currentResultTimeStampUtc;
            if (result.Item1)
            {
                computerBiosSettings.AdminLastSuccessResultTimeStamp = currentResultTimeStampUtc;
            }

            var settings = JsonConvert.SerializeObject(computerBiosSettings);
            var retries = 0;
            var adUpdated = false;
            // Makes up to RetiresToReportAD attempts; a null return and an exception both count as
            // failure and are followed by a TimeToSleep pause.
            while (retries < Constants.RetiresToReportAD)
            {
                try
                {
                    var savedComputer = _activeDirectoryUtils.SetSettings(computer.ComputerName, settings);
                    if (savedComputer != null)
                    {
                        computer = savedComputer;
                        _logging.Info($"Local Admin Password last result saved in AD:\n{computer}");
                        adUpdated = true;
                        break;
                    }
                }
                catch
                {
                    _logging.Error("Error saving local admin password last result in AD");
                }
                retries++;
                Thread.Sleep(Constants.TimeToSleep);
            }
            // The local timestamp is written only after AD accepted the settings, which keeps the
            // two sides comparable; if every attempt fails, the old local value remains.
            if (adUpdated)
            {
                RegKeys.SetBoardgentRegistrySetting("PasswordLastResultTimeStampLocal", currentResultTimeStampUtc.ToString("yyyy-MM-dd HH:mm:ss"), "\\LocalAdmin");
            }
            // The outcome was reported to AD before this check, so failed changes are recorded
            // too.
            if (!result.Item1)
            {
                _logging.Error("Local Admin Password change failed");
                return;
            }

            _logging.Info("Local Admin password changed successfully");
            // Mutates user in place, setting the new password and an expiry passwordAgeDays from
            // now.
            SetUserPasswordAndDate(user, newPassword, passwordAgeDays);

            retries = 0;
            adUpdated = false;
            while (retries < Constants.RetiresToReportAD)
            {
                try
                {
                    // Uses the same retry pattern as the settings write, now saving the new
                    // password on the AD user.
                    var savedUser = _activeDirectoryUtils.SetPassword(user);
                    if (savedUser != null)
                    {
                        user = savedUser;
                        _logging.Info($"Local Admin Password saved in AD:\n{user}");
                        adUpdated = true;
                        break;
                    }
                }
                catch
                {
                    _logging.Error("Error saving local admin password in AD");
                }
                retries++;
                Thread.Sleep(Constants.TimeToSleep);
            }
            if (adUpdated)
            {
                return;
            }
            // When AD never received the new password, the local account is set back to the old
            // one so the machine and AD agree; with no stored password, the rollback is reported
            // as failed without calling ChangePassword.
            result = string.IsNullOrEmpty(rollbackPassword) ? new Tuple<bool, string>(false, "No password to rollback") : ChangePassword(rollbackPassword, adminAccountName);
            if (!result.Item1)
            {
                _logging.Error("Failed to rollback local admin password");
                return;
            }
            _logging.Info("Local Admin Password rollback success");
        }

        /// <summary>
        /// Returns expired when either the AD expiry date or the policy date (last result time plus
        /// passwordValidDays) is in the past. For example, a last result on the 1st with 30 days
        /// gives the 31st, so any run after that returns true.
        /// </summary>
        public bool IsAdminPasswordExpired(Tuple<User, Computer> adInformation, int? passwordValidDays = null)
        {
            // PasswordExpires is parsed as a Unix time number; a null value leaves the year-one
            // DateTime, which always counts as expired.
            var expirationDateAD = adInformation.Item1.PasswordExpires != null ? DateTimeHelper.StringtoDateTime(DateTimeHelper.UnixtoString(double.Parse(adInformation.Item1.PasswordExpires))) : new DateTime();
            var computerBiosSettings = JsonConvert.DeserializeObject<ComputerBiosSettings>(adInformation.Item2.Settings ?? string.Empty);
            if (!passwordValidDays.HasValue)
            {
                passwordValidDays = (int?)RegKeys.GetBoardgentRegistrySetting("PasswordAgeDays", "\\LocalAdmin") ?? Constants.PasswordAgeDaysDefaultValue;
            }

            // Missing settings also give DateTime's default, so a computer with no recorded result
            // is treated as expired.
            var expirationDatePolicy = computerBiosSettings?.AdminLastResultTimeStamp.AddDays((int)passwordValidDays) ?? new DateTime();
            var expirationAD = expirationDateAD.CompareTo(DateTime.Now) < 0;
            var expirationPolicy = expirationDatePolicy.CompareTo(DateTime.Now) < 0;

            _logging.Info($"Local Admin expiration time {expirationDateAD}, Expired: {expirationAD}");
            _logging.Info($"Local Admin policy expiration time {expirationDatePolicy}, Expired: {expirationPolicy}");
            return expirationAD || expirationPolicy;
        }

        /// <summary>
        /// Takes the first child under the machine's WinNT entry, reads its objectSID and drops the
        /// relative ID with AccountDomainSid, leaving the machine's domain SID; First throws if the
        /// entry has no children.
        /// </summary>
        private static SecurityIdentifier GetComputerSid()
        {
            using (var de = new DirectoryEntry($"WinNT://{Environment.MachineName},Computer"))
            using (var first = de.Children.Cast<DirectoryEntry>().First())
            {
                var sid = new SecurityIdentifier((byte[])first.InvokeGet("objectSID"), 0);
                return sid.AccountDomainSid;
            }
        }

        private Tuple<bool, string> ChangePassword(string newpass, string username)
        {
            using (var usr = new DirectoryEntry("WinNT://" + Environment.MachineName + "/" + username + ",user"))
            {
                try
                {
                    usr.Invoke("SetPassword", new object[] { newpass });
                    return new Tuple<bool, string>(true, "Password changed");
                }
                catch (Exception e)
                {
                    var messages = string.Empty;
                    var stackTrace = string.Empty;
                    while (e != null)
                    {
                        messages += e.Message + Environment.NewLine;
                        messages += "-------------" + Environment.NewLine;
                        stackTrace += e.StackTrace + Environment.NewLine;
                        stackTrace += "-------------" + Environment.NewLine;
                        e = e.InnerException;
                    }
                    _logging.Error("Error: " + messages + "\nStack trace: " + stackTrace);
                    return new Tuple<bool, string>(false, "Password not changed");
                }
            }
        }

        private User SetUserPasswordAndDate(User user, string newPassword, int days)
        {
            user.Password = newPassword;
            // The expiry text uses the yyyy-MM-dd HH:mm:ss format in local time.
            user.PasswordExpires = DateTime.Now.AddDays(days).ToString("yyyy-MM-dd HH:mm:ss");
            return user;
        }

        private string GetUserNameSid()
        {
            var sb = new StringBuilder();
            // A new StringBuilder has a small default capacity; length and domainLength start at
            // those capacities and are updated by the first call when they are too small.
            uint length = (uint)sb.Capacity;
            var domainSb = new StringBuilder();
            uint domainLength = (uint)domainSb.Capacity;
            // Appending "-500" forms the SID with relative ID 500 inside the machine's domain SID.
            var domainSid = new SecurityIdentifier(GetComputerSid().Value + "-500");
            var baSid = new byte[domainSid.BinaryLength];
            domainSid.GetBinaryForm(baSid, 0);
            var error = 0;
            Enums.SID_NAME_USE sidUse;
            if (!LookupAccountSid(null, baSid, sb, ref length, domainSb, ref domainLength, out sidUse))
            {
                error = Marshal.GetLastWin32Error();
                // 122 is ERROR_INSUFFICIENT_BUFFER. The failed call set length and domainLength to
                // the sizes needed, so grow the buffers and retry once.
                if (error == 122)
                {
                    sb.EnsureCapacity((int)length);
                    domainSb.EnsureCapacity((int)domainLength);

                    error = 0;
                    if (!LookupAccountSid(null, baSid, sb, ref length, domainSb, ref domainLength, out sidUse))
                    {
                        error = Marshal.GetLastWin32Error();
                    }
                }
            }
            // Any other error, or a failure on the retry, yields an empty string.
            return error == 0 ? sb.ToString() : string.Empty;
        }

        /// <summary>
        /// Appends a diagnostic report to results: the raw registry values (blank when missing),
        /// then the effective values after defaults, then the user's fields, and finally the
        /// outcome of one SetPassword call to AD with the user as passed.
        /// </summary>
        public void Test(User user, ref string results)
        {
            results += "-------------------------- " + Environment.NewLine;
            var useLocalAccountPasswordAdministration = (int?)RegKeys.GetBoardgentRegistrySetting("AdmUserPwdEnabled");
            results += $"Windows local admin magenement enable Regkey : {useLocalAccountPasswordAdministration} {Environment.NewLine}";

            var useLocalAccountPasswordAdministrationB = Convert.ToBoolean(useLocalAccountPasswordAdministration ?? Constants.EnableLocalAdminDefaultValue);
            var adminAccountName = (string)RegKeys.GetBoardgentRegistrySetting("AdminAccountName", "\\LocalAdmin");
            results += "Windows UserName Regkey : " + adminAccountName + " " + Environment.NewLine;
            var userName = adminAccountName;
            // Falls back to the SID lookup when no name is configured.
            if (string.IsNullOrWhiteSpace(userName))
            {
                userName = GetUserNameSid();
            }

            var passwordComplexity = (int?)RegKeys.GetBoardgentRegistrySetting("PasswordComplexity", "\\LocalAdmin");
            results += $"Password complexity Regkey : {passwordComplexity} {Environment.NewLine}";
            var passwordComplexityI = passwordComplexity ?? Constants.PasswordComplexityDefaultValue;
            var passwordLength = (int?)RegKeys.GetBoardgentRegistrySetting("PasswordLength", "\\LocalAdmin");
            results += $"Password Length Regkey : {passwordLength} {Environment.NewLine}";
            var passwordLengthI = passwordLength ?? Constants.PasswordLengthDefaultValue;
            var passwordAgeDays = (int?)RegKeys.GetBoardgentRegistrySetting("PasswordAgeDays", "\\LocalAdmin");
            results += $"Password age days Regkey : {passwordAgeDays} {Environment.NewLine}";
            var passwordAgeDaysI = passwordAgeDays ?? Constants.PasswordAgeDaysDefaultValue;

            results += "-------------------------- " + Environment.NewLine;
            results += $"Windows local admin magenement enable : {useLocalAccountPasswordAdministrationB} {Environment.NewLine}";
            results += "Windows UserName : " + userName + " " + Environment.NewLine;
            results += $"Password complexity : {passwordComplexityI} {Environment.NewLine}";
            results += $"Password Length : {passwordLengthI} {Environment.NewLine}";
            results += $"Password age days : {passwordAgeDaysI} {Environment.NewLine}";

            results += "-------------------------- " + Environment.NewLine;
            results += "User Info " + Environment.NewLine;
            results += "User-ComputerName : " + user.ComputerName + " " + Environment.NewLine;
            // Reports only whether a password is present, never the password itself.
            results += "User-Password : " + (string.IsNullOrWhiteSpace(user.Password) ? "Is null" : "Has value") + " " + Environment.NewLine;
            results += "User-PasswordExpires : " + user.PasswordExpires + " " + Environment.NewLine;
            results += "-------------------------- " + Environment.NewLine;

            // Uses the same Unix-time parse as IsAdminPasswordExpired, with year one when
            // PasswordExpires is null.
            var expirationTime = user.PasswordExpires != null ? DateTimeHelper.StringtoDateTime(DateTimeHelper.UnixtoString(double.Parse(user.PasswordExpires))) : new DateTime();
            results += "Expiration time : " + expirationTime + " " + Environment.NewLine;
            results += "-------------------------- " + Environment.NewLine;

            // This writes to AD; the returned user replaces the local one, and null marks a failed
            // report.
            user = _activeDirectoryUtils.SetPassword(user);
            results += "User Info " + Environment.NewLine;
            if (user != null)
            {
                results += "User-ComputerName : " + user.ComputerName + " " + Environment.NewLine;
                results += "User-Password : " + (string.IsNullOrWhiteSpace(user.Password) ? "Is null" : "Has value") + " " + Environment.NewLine;
                results += "User-PasswordExpires : " + user.PasswordExpires + " " + Environment.NewLine;
            }
            else
            {
                results += "User is null : report to AD failed " + Environment.NewLine;
            }
        }
    }
}
