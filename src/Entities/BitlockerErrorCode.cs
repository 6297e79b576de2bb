namespace Tulpep.Boardgent.Utils.Entities
{
    /// <summary>
    /// Return codes of the BitLocker and TPM WMI methods; TPM_E_SUCCESS (0) means success.
    /// </summary>
    public enum BitlockerErrorCode : uint
    {
        TPM_E_SUCCESS = 0
    }
}
