using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Tulpep.Boardgent.Utils.Entities;
using Tulpep.Boardgent.Utils.Helpers;
using Xunit;

namespace Tulpep.Boardgent.Utils.Tests
{
    /// <summary>
    /// The jobs that need no stand-in host: timestamps, the key file, text helpers, policy
    /// settings, proxy parsing, files and logging.
    /// </summary>
    public class CoreTests : TestHost
    {
        [Fact]
        public void LocalAndDirectoryTimestampsAgreeToTheSecond()
        {
            var ad = new ActiveDirectoryUtils(Logging);
            // The stamp carries 800 ms. Null counts as valid, the same second is valid and one
            // second later is not, so the comparison ignores milliseconds.
            var stamp = new DateTime(2026, 3, 4, 5, 6, 7, 800);

            Assert.True(ad.IsADInformationValid(null, stamp));
            Assert.True(ad.IsADInformationValid("2026-03-04 05:06:07", stamp));
            Assert.False(ad.IsADInformationValid("2026-03-04 05:06:08", stamp));
            var culture = CultureInfo.CurrentCulture;
            // fi-FI does not use a colon as its time separator. This checks that a stamp formatted
            // under it still matches. The finally restores the culture for later tests on the
            // thread.
            CultureInfo.CurrentCulture = new CultureInfo("fi-FI");
            try
            {
                Assert.True(ad.IsADInformationValid(stamp.ToString(Constants.FormatDatetime), stamp));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void DirectoryUnixSecondsReadBackAsTheSameLocalTime()
        {
            var unix = DateTimeHelper.StringtoUnix("2026-07-01 12:30:00");

            // StringtoUnix reads the text as local time. UnixtoString turns the seconds back into
            // the same text.
            Assert.Equal(new DateTimeOffset(new DateTime(2026, 7, 1, 12, 30, 0, DateTimeKind.Local)).ToUnixTimeSeconds(), (long)unix);
            Assert.Equal("2026-07-01 12:30:00", DateTimeHelper.UnixtoString(unix));
            // The result is positive when the registry text is later than the DateTime (12:30
            // against 12:00) and negative when earlier (12:30 against 13:00).
            Assert.True(DateTimeHelper.CompareRegistryDateAndDateTime("2026-07-01 12:30:00", new DateTime(2026, 7, 1, 12, 0, 0)) > 0);
            Assert.True(DateTimeHelper.CompareRegistryDateAndDateTime("2026-07-01 12:30:00", new DateTime(2026, 7, 1, 13, 0, 0)) < 0);
            // StringtoDateTime does not take Unix seconds as text and throws FormatException.
            Assert.Throws<FormatException>(() => DateTimeHelper.StringtoDateTime("1751372400"));
        }

        [Fact]
        public void WriteTxtAppendsFourLinesAVolume()
        {
            var path = Path.Combine(Folder, "keys");
            var file = Path.Combine(path, "keys.txt");
            var functions = new BitlockerEncryptFunctions(Logging);

            // Both calls write to the same file. Each call appends four lines: letter, id, key and
            // fixed password. The second call finds the folder made by the first and says so, and
            // it prints the key.
            Console(() => functions.writeTxt(path, file, "C:", "{id-1}", "111111-222222", "fixed1"));
            var output = Console(() => functions.writeTxt(path, file, "D:", "{id-2}", "333333-444444", "fixed2"));

            Assert.Equal(new[] { "C:", "{id-1}", "111111-222222", "fixed1", "D:", "{id-2}", "333333-444444", "fixed2" }, File.ReadAllLines(file));
            Assert.Contains("That path exists already.", output);
            Assert.Contains("333333-444444", output);
        }

        [Fact]
        public void RandomPasswordsDrawFromTheSetOfTheirComplexity()
        {
            // Complexity 1 gives upper case, 2 adds lower case, 3 adds digits, and 4 adds
            // Constants.SpecialChar.
            Assert.Matches("^[A-Z]{40}$", TextHelper.GetRandomAlphanumericString(40, 1));
            Assert.Matches("^[A-Za-z]{40}$", TextHelper.GetRandomAlphanumericString(40, 2));
            Assert.Matches("^[A-Za-z0-9]{40}$", TextHelper.GetRandomAlphanumericString(40, 3));
            var symbols = TextHelper.GetRandomAlphanumericString(400, 4);
            Assert.Equal(400, symbols.Length);
            Assert.Contains(symbols, c => Constants.SpecialChar.Contains(c));
            Assert.All(symbols, c => Assert.Contains(c, Constants.AlphaUppercaseChar + Constants.AlphaLowercaseChar + Constants.NumericChar + Constants.SpecialChar));
            // Length 0 gives an empty string. Complexity 0 or a negative length throws
            // ArgumentException.
            Assert.Equal(string.Empty, TextHelper.GetRandomAlphanumericString(0, 3));
            Assert.Throws<ArgumentException>(() => TextHelper.GetRandomAlphanumericString(10, 0));
            Assert.Throws<ArgumentException>(() => TextHelper.GetRandomAlphanumericString(-1, 3));
        }

        [Fact]
        public void KeyboardCodesAreTwoHexDigitsACharacter()
        {
            // Five characters give ten hex digits, two per character. A space has no code, so the
            // lookup throws KeyNotFoundException.
            Assert.Equal("1E9E0B0282", TextHelper.StringToKBD("aA01!"));
            Assert.Throws<KeyNotFoundException>(() => TextHelper.StringToKBD("a b"));
        }

        [Fact]
        public void SettingsForLogsHideOnlyThePasswordValidation()
        {
            // Only PasswordValidation is replaced by "Protected". The other fields keep their
            // values whether the input is an object or JSON text.
            var settings = new ComputerBiosSettings { PasswordValidation = "secret", LastPassword = "old", Vendor = "LENOVO", BiosLocked = true };

            var masked = JObject.Parse(TextHelper.ParseComputerSettings(settings));
            var fromText = JObject.Parse(TextHelper.ParseComputerSettings("{\"PasswordValidation\":\"secret\",\"Vendor\":\"HP\"}"));

            Assert.Equal("Protected", (string)masked["PasswordValidation"]);
            Assert.Equal("old", (string)masked["LastPassword"]);
            Assert.Equal("LENOVO", (string)masked["Vendor"]);
            Assert.True((bool)masked["BiosLocked"]);
            Assert.Equal("Protected", (string)fromText["PasswordValidation"]);
            Assert.Equal("HP", (string)fromText["Vendor"]);
            // A null string gives an empty result. The text "null" still gives an object whose
            // PasswordValidation reads "Protected".
            Assert.Equal("", TextHelper.ParseComputerSettings((string)null));
            Assert.Equal("Protected", (string)JObject.Parse(TextHelper.ParseComputerSettings("null"))["PasswordValidation"]);
        }

        [Fact]
        public void PolicySettingsKeepTheirKinds()
        {
            Policy("Text", "  value  ", @"\Bios");
            Policy("Number", 7, @"\Bios");
            Policy("Blank", "   ", @"\Bios");
            // These two kinds go through the registry API directly so that
            // GetBoardgentRegistrySetting meets a multi-string and a binary value.
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\Tulpep\Boardgent\Bios"))
            {
                key.SetValue("List", new[] { "a", "b" }, RegistryValueKind.MultiString);
                key.SetValue("Bytes", new byte[] { 1 }, RegistryValueKind.Binary);
            }

            // Strings come back trimmed, DWORDs as int and multi-strings as string[]. A
            // whitespace-only string and a binary value give null.
            Assert.Equal("value", RegKeys.GetBoardgentRegistrySetting("Text", @"\Bios"));
            Assert.Equal(7, RegKeys.GetBoardgentRegistrySetting("Number", @"\Bios"));
            Assert.Equal(new[] { "a", "b" }, RegKeys.GetBoardgentRegistrySetting("List", @"\Bios"));
            Assert.Null(RegKeys.GetBoardgentRegistrySetting("Blank", @"\Bios"));
            Assert.Null(RegKeys.GetBoardgentRegistrySetting("Bytes", @"\Bios"));
        }

        [Fact]
        public void MissingPolicyFallsBackToTheUserKey()
        {
            // No policy value and no user value yet gives null.
            Assert.Null(RegKeys.GetBoardgentRegistrySetting("UserPasswordAttributeName", @"\LocalAdmin"));

            // The value is saved untrimmed in the current-user key. The three reads below get it
            // trimmed, including the fallback taken by the policy lookup and by
            // Constants.UserPasswordAttributeName.
            RegKeys.SetRegistrySettingCU("UserPasswordAttributeName", Constants.AttributesRegKeyCU, " userAttribute ");

            Assert.Equal("userAttribute", RegKeys.GetRegistrySettingCU("UserPasswordAttributeName"));
            Assert.Equal("userAttribute", RegKeys.GetBoardgentRegistrySetting("UserPasswordAttributeName", @"\LocalAdmin"));
            Assert.Equal("userAttribute", Constants.UserPasswordAttributeName);
        }

        [Fact]
        public void LapsPolicyIsReadFromItsOwnKey()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\Microsoft Services\AdmPwd"))
            {
                key.SetValue("AdmPwdEnabled", 1, RegistryValueKind.DWord);
                key.SetValue("AdminAccountName", " admin ", RegistryValueKind.String);
            }

            // The LAPS key follows the same kinds: a DWORD as int, a string trimmed, and a missing
            // name as null.
            Assert.Equal(1, RegKeys.GetLAPSRegistrySetting("AdmPwdEnabled"));
            Assert.Equal("admin", RegKeys.GetLAPSRegistrySetting("AdminAccountName"));
            Assert.Null(RegKeys.GetLAPSRegistrySetting("PasswordLength"));
        }

        [Fact]
        public void AttributeNamesComeFromPolicyOrTheirDefaults()
        {
            // These are the defaults with no policy set. The BIOS password history name defaults
            // to empty.
            Assert.Equal("boardgentBiosAdmPwd", Constants.PasswordAttributeName);
            Assert.Equal("boardgentSettings", Constants.SettingsAttributeName);
            Assert.Equal("msFVE-RecoveryPassword", Constants.RecoveryPassword);
            Assert.Equal("", Constants.BiosPasswordHistoryAttributeName);
            Assert.Equal("KeyPackage", Constants.BitlockerAttributeName);

            Policy(Constants.AttributeBiosPasswordRegname, "customBiosPwd");
            Policy(Constants.AttributeBiosSettingsRegname, " ");
            Policy(Constants.AttributeBitlockerRecoveryGuidRegname, "customGuid");
            Policy(Constants.AttributeBiosPasswordHistoryRegname, "customHistory");

            Assert.Equal("customBiosPwd", Constants.PasswordAttributeName);
            // The settings policy holds only a space, so the default name is kept.
            Assert.Equal("boardgentSettings", Constants.SettingsAttributeName);
            Assert.Equal("customGuid", Constants.RecoveryGuid);
            Assert.Equal("customHistory", Constants.BiosPasswordHistoryAttributeName);
        }

        [Fact]
        public void ProxyCredentialsAreSplitAtTheFirstColon()
        {
            // The user part splits at its first colon, so "pa:ss" stays whole as the password.
            // ServerAddress drops the credentials but keeps any scheme.
            var withCredentials = new CustomProxyInformation("http://user:pa:ss@proxy.local:8080");
            var plain = new CustomProxyInformation("http://proxy.local:8080");
            var noScheme = new CustomProxyInformation("user:pw@proxy.local:8080");

            Assert.Equal("http://proxy.local:8080", withCredentials.ServerAddress);
            Assert.Equal("user", withCredentials.Credentials.UserName);
            Assert.Equal("pa:ss", withCredentials.Credentials.Password);
            Assert.Equal("http://proxy.local:8080", plain.ServerAddress);
            // With no credentials in the address, Credentials is null rather than empty.
            Assert.Null(plain.Credentials);
            Assert.Equal("proxy.local:8080", noScheme.ServerAddress);
            Assert.Equal("user", noScheme.Credentials.UserName);
            Assert.Equal("pw", noScheme.Credentials.Password);
        }

        [Fact]
        public void FilesHeldOpenByAnotherWriterCanBeRead()
        {
            var helper = new FileHelper(Logging);
            var path = Path.Combine(Folder, "agent.out.log");
            // FileShare.ReadWrite keeps the file open for writing while GetLinesFromOpenTextFile
            // reads it. The text is split at "\n".
            using (var writer = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)))
            {
                writer.Write("first\nsecond");
                writer.Flush();

                Assert.Equal(new[] { "first", "second" }, helper.GetLinesFromOpenTextFile(path));
            }
            // An empty file reads as null. A missing file also reads as null and prints "Error
            // opening file".
            File.WriteAllText(path, "");

            Assert.Null(helper.GetLinesFromOpenTextFile(path));
            Assert.Contains("Error opening file", Console(() => Assert.Null(helper.GetLinesFromOpenTextFile(Path.Combine(Folder, "missing.log")))));
        }

        [Fact]
        public void NewFilesAreNamedWithTheirTime()
        {
            var helper = new FileHelper(Logging);

            // The name is "report ", then a time, then ".log", inside a "reports" folder that the
            // call creates. The name holds no colon, which Windows does not allow in file names.
            var created = helper.CreateNewFile(Path.Combine(Folder, "reports"), new List<string> { "a", "b" }, "report", "log");

            Assert.StartsWith(Path.Combine(Folder, "reports", "report "), created);
            Assert.EndsWith(".log", created);
            Assert.DoesNotContain(":", Path.GetFileName(created));
            Assert.Equal(new[] { "a", "b" }, File.ReadAllLines(created));
        }

        [Fact]
        public void StreamsAreReadWholeAcrossBuffers()
        {
            // 10000 bytes cycling through 0 to 255, so a short read or a mis-ordered chunk makes
            // the arrays differ.
            var data = Enumerable.Range(0, 10000).Select(i => (byte)i).ToArray();

            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                Assert.Equal(data, new FileHelper(Logging).ReadAllBytes(reader));
            }
        }

        [Fact]
        public void LoggingWritesByLevelAndProcess()
        {
            // Logging(false) prints info and error lines after a tab, drops debug, and prints
            // Print text bare with a newline.
            var quiet = Console(() =>
            {
                var logging = new Logging(false);
                logging.Info("info line");
                logging.Error("error line");
                logging.Debug("debug line");
                logging.Print("print line");
            });
            var child = Console(() =>
            {
                // With the second argument true, only Print reaches the console, so the output is
                // exactly that one line.
                var logging = new Logging(true, true);
                logging.Info("child info");
                logging.Debug("child debug");
                logging.Print("child print");
            });

            Assert.Contains("\tinfo line", quiet);
            Assert.Contains("\terror line", quiet);
            Assert.DoesNotContain("debug line", quiet);
            Assert.Contains("print line" + Environment.NewLine, quiet);
            // Logging(true) turns debug lines on.
            Assert.Contains("\tdebug line", Console(() => new Logging(true).Debug("debug line")));
            Assert.Equal("child print" + Environment.NewLine, child);
        }
    }
}
