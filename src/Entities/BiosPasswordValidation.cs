/*
 * Holds the result of a BIOS password check: the AdPassword string and three flags about the
 * password.
 */
namespace Tulpep.Boardgent.Utils.Entities
{
    public class BiosPasswordValidation
    {
        public string AdPassword { get; set; }
        public bool HasPasswordInBios { get; set; }
        public bool IsDefaultPassword { get; set; }
        public bool IsValid { get; set; }

        /// <summary>
        /// Starts every flag false, so a new instance reports nothing found and not valid.
        /// </summary>
        public BiosPasswordValidation()
        {
            HasPasswordInBios = false;
            IsDefaultPassword = false;
            IsValid = false;
        }
    }
}
