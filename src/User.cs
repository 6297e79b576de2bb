/*
 * Holds a computer name with a password and its expiry. ToString reports only whether Password is
 * non-blank, never its text.
 */
namespace Tulpep.Boardgent.Utils
{
    public class User
    {
        public string ComputerName { get; set; }

        public string Password { get; set; }

        public string PasswordExpires { get; set; }

        public override string ToString()
        {
            return $"Computer name - {ComputerName}, Password - {!string.IsNullOrWhiteSpace(Password)}, Password expires - {PasswordExpires}";
        }
    }
}
