/*
 * Gives a lock state as an integer code, with -1 for none.
 */
namespace Tulpep.Boardgent.Utils.Entities
{
    /* Ref: http://msdn.microsoft.com/en-us/library/dd875525.aspx */
    public enum LockStatus
    {
        None = -1,
        Unlocked = 0,
        Locked = 1
    }
}
