/*
 * Numbers the states of a volume's encryption conversion as integer codes.
 */
namespace Tulpep.Boardgent.Utils.Entities
{
    /* Ref: http://msdn.microsoft.com/en-us/library/dd875513.aspx */
    public enum ConversionStatus
    {
        /// <summary>
        /// None uses -1 so it stays apart from the zero-based states.
        /// </summary>
        None = -1,
        FullyDecrypted = 0,
        FullyEncrypted = 1,
        EncryptionInProgress = 2,
        DecryptionInProgress = 3,
        EncryptionPaused = 4,
        DecryptionPaused = 5
    }
}
