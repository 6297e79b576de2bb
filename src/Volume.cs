/*
 * Groups the key, drive id, drive letter and fixed BitLocker password of one volume. The
 * parameterless constructor leaves all four null.
 */
namespace Tulpep.Boardgent.Utils
{
    public class Volume
    {
        public string Key { get; set; }

        public string DriveId { get; set; }

        public string DriveLetter { get; set; }

        public string PwdFixedBitlocker { get; set; }

        public Volume()
        {
        }

        /// <summary>
        /// The parameter order is letter, key, id, password, which differs from the order of the
        /// properties, so positional callers must follow the parameters.
        /// </summary>
        public Volume(string driveLetter, string key, string driveId, string pwdFixedBitlocker)
        {
            Key = key;
            DriveLetter = driveLetter;
            DriveId = driveId;
            PwdFixedBitlocker = pwdFixedBitlocker;
        }

    }
}
