/*
 * Pairs a User with a Computer in one plain data holder.
 */
namespace Tulpep.Boardgent.Utils.Entities
{
    public class AdInformation
    {
        public User User { get; set; }

        public Computer Computer { get; set; }
    }
}
