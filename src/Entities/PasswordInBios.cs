/*
 * Holds a password-presence flag, an error flag and captured output text.
 */
namespace Tulpep.Boardgent.Utils.Entities
{
    public class PasswordInBios
    {
        public bool HasPassword { get; set; }

        public bool HasError { get; set; }

        public string Output { get; set; }
    }
}
