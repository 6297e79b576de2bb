/*
 * Numbers the kinds of key protector as integer codes; None takes -1, outside the range 0 to 10
 * that the other members use.
 */
namespace Tulpep.Boardgent.Utils.Entities
{
    /* Ref: http://msdn.microsoft.com/en-us/library/dd875538.aspx */
    public enum KeyProtectors
    {
        None = -1,
        AllTypes = 0,
        TPM = 1,
        ExternalKey = 2,
        NumericalPassword = 3,
        TPMAndPIN = 4,
        TPMAndStartupKey = 5,
        TPMAndPINAndStartupKey = 6,
        PublicKey = 7,
        Passphrase = 8, 
        TPMCertificate = 9,
        SecurityIdentifier = 10
    }
}
