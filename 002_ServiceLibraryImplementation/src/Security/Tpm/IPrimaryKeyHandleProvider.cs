/*
 * Supplies the Tpm2Lib handle of the TPM primary key to its callers.
 */
using Tpm2Lib;

namespace ServiceLibrary.Implementation.Security.Tpm
{
    internal interface IPrimaryKeyHandleProvider
    {
        TpmHandle GetPrimaryKeyHandle();
    }
}
