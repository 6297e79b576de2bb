/*
 * Drives local administrator password handling through LapsUtils against a domain-only host,
 * asserting on the account, the directory entry and the local registry stamp. Each test starts
 * from the constructor's policies, enabled with the account name Administrator. Escrowed sets the
 * directory's password, expiry and settings. Rotation runs through ChangeAdminPasswordAD, and its
 * refusal cases are checked by comparing the serialised host before and after.
 * IsAdminPasswordExpired is tested directly with built User and Computer pairs.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tulpep.Boardgent.Utils.Tests
{
    /// <summary>
    /// The local administrator password: its rotation and escrow, its expiry and the diagnostic
    /// report.
    /// </summary>
    public class LapsTests : TestHost
    {
        /// <summary>
        /// Shared directory access, also passed into LapsUtils.
        /// </summary>
        private readonly ActiveDirectoryUtils _ad;
        private readonly LapsUtils _laps;

        public LapsTests()
        {
            Host("{" + Domain + "}");
            _ad = new ActiveDirectoryUtils(Logging);
            _laps = new LapsUtils(Logging, _ad);
            Policy("AdmUserPwdEnabled", 1);
            Policy("AdminAccountName", "Administrator", @"\LocalAdmin");
        }

        /// <summary>
        /// Re-reads the account's current password from the host on every access.
        /// </summary>
        private string AccountPassword => (string)ReadHost()["accounts"]["Administrator"]["password"];

        private void Escrowed(string password, double expires, ComputerBiosSettings settings)
        {
            EditHost(host =>
            {
                var pc = host["directory"]["entries"][Pc1];
                pc["boardgentWindowsAdmPwd"] = password;
                // Stored as whole Unix seconds; 1000 is long past, which makes the password
                // expired.
                pc["boardgentWindowsAdmPwdExpirationTime"] = (int)expires;
                pc["boardgentSettings"] = JsonConvert.SerializeObject(settings);
            });
        }

        [Fact]
        public async Task AnExpiredPasswordIsChangedAndEscrowed()
        {
            // No expiry is escrowed yet, so the password counts as expired and is rotated.
            Console(() => _laps.ChangeAdminPasswordAD(_ad.GetUserAndComputerInfo("PC1")));

            var user = _ad.GetUserInfo("PC1");
            var settings = JsonConvert.DeserializeObject<ComputerBiosSettings>(_ad.GetComputerInfo("PC1").Settings);
            Assert.NotEqual("old-admin", AccountPassword);
            Assert.Matches("^[A-Za-z0-9]{10}$", AccountPassword);
            Assert.Equal(AccountPassword, user.Password);
            // Default age: expiry lands in the minute ending 15 days from now.
            Assert.InRange(DateTimeHelper.StringtoDateTime(DateTimeHelper.UnixtoString(double.Parse(user.PasswordExpires))), DateTime.Now.AddDays(15).AddMinutes(-1), DateTime.Now.AddDays(15));
            Assert.Equal("True", settings.AdminLastResult);
            Assert.Equal(settings.AdminLastResultTimeStamp, settings.AdminLastSuccessResultTimeStamp);
            // The local stamp equals the directory's AdminLastResultTimeStamp.
            Assert.Equal(settings.AdminLastResultTimeStamp.ToString(Constants.FormatDatetime), RegKeys.GetBoardgentRegistrySetting("PasswordLastResultTimeStampLocal", @"\LocalAdmin"));

            // A directory that misses the computer at the first write takes the result at the retry.
            Escrowed(AccountPassword, 1000, new ComputerBiosSettings());
            // Clears the local stamp and escrows an expired password so the retry run rotates
            // again.
            Policy("PasswordLastResultTimeStampLocal", "", @"\LocalAdmin");
            // Read before the entry goes away, so the run starts with full directory data.
            var adInformation = _ad.GetUserAndComputerInfo("PC1");
            var back = AwayForAWhile(Pc1);
            Console(() => _laps.ChangeAdminPasswordAD(adInformation));
            await back;

            Assert.Equal("True", JsonConvert.DeserializeObject<ComputerBiosSettings>(_ad.GetComputerInfo("PC1").Settings).AdminLastResult);
            Assert.Equal(AccountPassword, _ad.GetUserInfo("PC1").Password);
        }

        [Fact]
        public void PolicyLengthComplexityAndAgeShapeTheNewPassword()
        {
            Policy("PasswordLength", 20, @"\LocalAdmin");
            Policy("PasswordComplexity", 1, @"\LocalAdmin");
            Policy("PasswordAgeDays", 30, @"\LocalAdmin");

            Console(() => _laps.ChangeAdminPasswordAD(_ad.GetUserAndComputerInfo("PC1")));

            // Complexity 1 yields uppercase letters only, at the policy length of 20.
            Assert.Matches("^[A-Z]{20}$", AccountPassword);
            Assert.InRange(DateTimeHelper.StringtoDateTime(DateTimeHelper.UnixtoString(double.Parse(_ad.GetUserInfo("PC1").PasswordExpires))), DateTime.Now.AddDays(30).AddMinutes(-1), DateTime.Now.AddDays(30));
        }

        [Fact]
        public void NothingChangesWhenOffNotExpiredOrOutOfDate()
        {
            var recent = DateTime.Now.AddDays(-1);
            // Expiry five days ahead with a result from a day ago: not expired.
            Escrowed("old-admin", DateTimeHelper.StringtoUnix(DateTime.Now.AddDays(5).ToString(Constants.FormatDatetime)), new ComputerBiosSettings { AdminLastResultTimeStamp = recent });
            var before = ReadHost().ToString();

            Policy("AdmUserPwdEnabled", 0);
            // With the policy off, nothing is done and the output says so.
            Assert.Contains("Local Password Administration enabled: False", Console(() => _laps.ChangeAdminPasswordAD(_ad.GetUserAndComputerInfo("PC1"))));
            Policy("AdmUserPwdEnabled", 1);
            Assert.Contains("Admin Password not expired", Console(() => _laps.ChangeAdminPasswordAD(_ad.GetUserAndComputerInfo("PC1"))));
            Assert.Equal(before, ReadHost().ToString());
            // Now expired, but the local stamp (recent minus one hour) differs from the
            // directory's AdminLastResultTimeStamp, so the directory data is refused as out of
            // date.
            Escrowed("old-admin", 1000, new ComputerBiosSettings { AdminLastResultTimeStamp = recent });
            before = ReadHost().ToString();
            Policy("PasswordLastResultTimeStampLocal", recent.AddHours(-1).ToString(Constants.FormatDatetime), @"\LocalAdmin");
            Assert.Contains("The AD information is out of date or invalid.", Console(() => _laps.ChangeAdminPasswordAD(_ad.GetUserAndComputerInfo("PC1"))));

            Assert.Equal(before, ReadHost().ToString());
        }

        [Fact]
        public void ExpiryComesFromTheDirectoryDateOrThePolicyAge()
        {
            var future = DateTimeHelper.StringtoUnix(DateTime.Now.AddDays(5).ToString(Constants.FormatDatetime)).ToString();
            Func<string, DateTime, bool> expired = (expires, last) => _laps.IsAdminPasswordExpired(Tuple.Create(
                new User { ComputerName = "PC1", PasswordExpires = expires },
                new Computer { ComputerName = "PC1", Settings = JsonConvert.SerializeObject(new ComputerBiosSettings { AdminLastResultTimeStamp = last }) }));

            Console(() =>
            {
                // With the default 15-day age, a last result 14 days ago is still valid even with
                // a future expiry, while one 16 days ago is expired.
                Assert.False(expired(future, DateTime.Now.AddDays(-14)));
                Assert.True(expired(future, DateTime.Now.AddDays(-16)));
                // An expiry in the past (1000) or a missing expiry both count as expired.
                Assert.True(expired("1000", DateTime.Now));
                Assert.True(expired(null, DateTime.Now));
                // A 20-day policy age keeps the 16-day-old result valid.
                Policy("PasswordAgeDays", 20, @"\LocalAdmin");
                Assert.False(expired(future, DateTime.Now.AddDays(-16)));
                // A computer with no settings, checked with an explicit 15, counts as expired
                // despite the future expiry.
                Assert.True(_laps.IsAdminPasswordExpired(Tuple.Create(new User { PasswordExpires = future }, new Computer()), 15));
            });
        }

        [Fact]
        public void TheReportShowsPolicyAndUserAndWritesBack()
        {
            var results = string.Empty;
            Policy("PasswordLength", 12, @"\LocalAdmin");

            _laps.Test(_ad.GetUserInfo("PC1"), ref results);

            Assert.Contains("Windows local admin magenement enable : True", results);
            Assert.Contains("Windows UserName : Administrator", results);
            Assert.Contains("Password Length Regkey : 12", results);
            // With no complexity policy set, the report shows 3.
            Assert.Contains("Password complexity : 3", results);
            Assert.Contains("User-Password : Has value", results);
            Assert.Contains("Expiration time : " + new DateTime(1970, 1, 1, 0, 16, 40, DateTimeKind.Utc).ToLocalTime(), results);
            Assert.EndsWith("User-PasswordExpires : 1000 " + Environment.NewLine, results);
            // The report writes the expiry back, and it reads back as the first value of the
            // attribute.
            Assert.Equal(1000, (int)ReadHost()["directory"]["entries"][Pc1]["boardgentWindowsAdmPwdExpirationTime"][0]);

            EditHost(host => ((JObject)host["directory"]["entries"][Pc1]).Remove("boardgentWindowsAdmPwdExpirationTime"));
            // With the attribute removed, the report writes 0 in its place.
            _laps.Test(_ad.GetUserInfo("PC1"), ref results);

            Assert.Equal(0, (int)ReadHost()["directory"]["entries"][Pc1]["boardgentWindowsAdmPwdExpirationTime"][0]);
        }
    }
}
