/*
 * Text helpers: cryptographically random password generation from a character set chosen by a
 * complexity level, a per-character lookup from text to two-hex-digit codes, and JSON
 * serialization of computer settings with PasswordValidation replaced. GetRandomAlphanumericString
 * picks the set and GetRandomString draws characters from it. The two ParseComputerSettings
 * overloads share the same masking copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace Tulpep.Boardgent.Utils
{
    public static class TextHelper
    {
        public static string GetRandomAlphanumericString(int length, int anConfiguration)
        {
            return GetRandomString(length, GetRandomAlphaNumericCharacters(anConfiguration));
        }

        private static string GetRandomString(int length, IEnumerable<char> characterSet)
        {
            // Zero is allowed and gives an empty string.
            if (length < 0)
                throw new ArgumentException("Length must not be negative", "length");
            if (characterSet == null)
                throw new ArgumentNullException("CharacterSet is not defined");

            // Distinct drops repeated characters so each one has equal weight in the modulo below.
            var characterArray = characterSet.Distinct().ToArray();
            if (characterArray.Length == 0)
                throw new ArgumentException("CharacterSet must not be empty", "characterSet");

            // Eight random bytes per output character supply one 64-bit value each, and the
            // provider fills the whole buffer in one call.
            var bytes = new byte[length * 8];
            using (var random = new RNGCryptoServiceProvider())
            {
                random.GetBytes(bytes);
            }
            var result = new char[length];
            for (var i = 0; i < length; i++)
            {
                var value = BitConverter.ToUInt64(bytes, i * 8);
                // The value is reduced modulo the set size to pick a character; for example, with
                // the 62-character set a value of 125 gives index 1, which is 'B'.
                result[i] = characterArray[value % (uint)characterArray.Length];
            }

            return new string(result);
        }

        /// <summary>
        /// Level 1 gives uppercase (26), 2 adds lowercase (52), 3 adds digits (62), and 4 or more
        /// adds space and punctuation. Zero or a negative level leaves the set empty, which
        /// GetRandomString rejects with ArgumentException.
        /// </summary>
        private static string GetRandomAlphaNumericCharacters(int anConfiguration)
        {
            var validCharacters = string.Empty;
            if (anConfiguration == 1)
                validCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            else if (anConfiguration == 2)
                validCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
            else if (anConfiguration == 3)
                validCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            else if (anConfiguration >= 4)
                validCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789\\ !\"#$%&'()*+,./:;<>?@[]^_{|}~";

            return validCharacters;
        }

        public static string StringToKBD(string chain)
        {
            // Each key maps to a two-character hex code; the table covers letters, digits and
            // common punctuation but not space.
            var dict = new Dictionary<char, string> {
                {'a',"1E"},
                {'b',"30"},
                {'c',"2E"},
                {'d',"20"},
                {'e',"12"},
                {'f',"21"},
                {'g',"22"},
                {'h',"23"},
                {'i',"17"},
                {'j',"24"},
                {'k',"25"},
                {'l',"26"},
                {'m',"32"},
                {'n',"31"},
                {'o',"18"},
                {'p',"19"},
                {'q',"10"},
                {'r',"13"},
                {'s',"1F"},
                {'t',"14"},
                {'u',"16"},
                {'v',"2F"},
                {'w',"11"},
                {'x',"2D"},
                {'y',"15"},
                {'z',"2C"},
                {'A',"9E"},
                {'B',"B0"},
                {'C',"AE"},
                {'D',"A0"},
                {'E',"92"},
                {'F',"A1"},
                {'G',"A2"},
                {'H',"A3"},
                {'I',"97"},
                {'J',"A4"},
                {'K',"A5"},
                {'L',"A6"},
                {'M',"B2"},
                {'N',"B1"},
                {'O',"98"},
                {'P',"99"},
                {'Q',"90"},
                {'R',"93"},
                {'S',"9F"},
                {'T',"94"},
                {'U',"96"},
                {'V',"AF"},
                {'W',"91"},
                {'X',"AD"},
                {'Y',"95"},
                {'Z',"AC"},
                {'1',"02"},
                {'2',"03"},
                {'3',"04"},
                {'4',"05"},
                {'5',"06"},
                {'6',"07"},
                {'7',"08"},
                {'8',"09"},
                {'9',"0A"},
                {'0',"0B"},
                {'!',"82"},
                {'@',"83"},
                {'#',"84"},
                {'$',"85"},
                {'%',"86"},
                {'^',"87"},
                {'&',"88"},
                {'*',"89"},
                {'(',"8A"},
                {')',"8B"},
                {'-',"0C"},
                {'_',"8C"},
                {'=',"0D"},
                {'+',"8D"},
                {'[',"1A"},
                {'{',"9A"},
                {']',"1B"},
                {'}',"9B"},
                {';',"27"},
                {':',"A7"},
                {'\'',"28"},
                {'"',"A8"},
                {'`',"29"},
                {'~',"A9"},
                {'\\',"2B"},
                {'|',"AB"},
                {',',"33"},
                {'<',"B3"},
                {'.',"34"},
                {'>',"B4"},
                {'/',"35"},
                {'?',"B5"}
            };

            var kb = string.Empty;

            foreach (var c in chain)
            {
                // Input must use only table characters, or the indexer throws
                // KeyNotFoundException; the space in the level-4 password set is not one of them.
                // For example, "ab" gives "1E30".
                kb += dict[c];
            }

            return kb;
        }

        public static string ParseComputerSettings(ComputerBiosSettings settings)
        {
            // Builds a fresh object, so the caller's settings are left unchanged.
            // PasswordValidation is always "Protected" in the output, while each listed property
            // is copied and any unlisted ones keep their defaults.
            return JsonConvert.SerializeObject(new ComputerBiosSettings()
            {
                LastResult = settings.LastResult,
                LastResultTimeStamp = settings.LastResultTimeStamp,
                LastSuccessResultTimeStamp = settings.LastSuccessResultTimeStamp,
                BootOrderLastResultTimeStamp = settings.BootOrderLastResultTimeStamp,
                BootOrderLastSuccessResultTimeStamp = settings.BootOrderLastSuccessResultTimeStamp,
                LastPassword = settings.LastPassword,
                PasswordInBIOS = settings.PasswordInBIOS,
                Vendor = settings.Vendor,
                Model = settings.Model,
                Serial = settings.Serial,
                BIOSVersion = settings.BIOSVersion,
                SMBIOSVersion = settings.SMBIOSVersion,
                FirstBootOrderSetting = settings.FirstBootOrderSetting,
                SecondBootOrderSetting = settings.SecondBootOrderSetting,
                ThirdBootOrderSetting = settings.ThirdBootOrderSetting,
                LastSystemStart = settings.LastSystemStart,
                BiosLocked = settings.BiosLocked,
                InvalidPasswordTimeStamp = settings.InvalidPasswordTimeStamp,
                PasswordValidation = "Protected",
                RestartRequired = settings.RestartRequired,
                AdminLastResult = settings.AdminLastResult,
                AdminLastResultTimeStamp = settings.AdminLastResultTimeStamp,
                AdminLastSuccessResultTimeStamp = settings.AdminLastSuccessResultTimeStamp,
                AgentVersion = settings.AgentVersion,
                LastExecutionTimeStamp = settings.LastExecutionTimeStamp
            });
        }

        public static string ParseComputerSettings(string serializedSettings)
        {
            // Null or empty input returns an empty string rather than serialized defaults.
            if (string.IsNullOrEmpty(serializedSettings))
            {
                return "";
            }

            // JSON that deserializes to null, such as "null", is serialized as a default settings
            // object.
            return ParseComputerSettings(JsonConvert.DeserializeObject<ComputerBiosSettings>(serializedSettings) ?? new ComputerBiosSettings());
        }
    }
}
