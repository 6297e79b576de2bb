/*
 * Carries a computer's Vendor, Model and Serial strings; the empty constructor leaves all three
 * null.
 */
namespace Tulpep.Boardgent.Utils.Entities
{
    public class ComputerInformation
    {

        public string Vendor { get; set; }

        public string Model { get; set; }

        public string Serial { get; set; }

        public ComputerInformation()
        {

        }
    }
}
