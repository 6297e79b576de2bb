/*
 * Carries one computer's name, password, expiry, settings, and BitLocker password and GUID as
 * plain strings.
 */
namespace Tulpep.Boardgent.Utils
{
    public class Computer
    {
        public string ComputerName { get; set; }

        public string Password { get; set; }

        public string PasswordExpires { get; set; }

        public string Settings { get; set; }

        public string BitlockerPassword { get; set; }

        public string BitlockerGuid { get; set; }

        public override string ToString()
        {
            // Shows only True or False for whether Password is non-blank, never its text. The
            // BitLocker fields are left out.
            return $"Computer name - {ComputerName}, Password - {!string.IsNullOrWhiteSpace(Password)}, Password expires - {PasswordExpires}";
        }

    }
}
