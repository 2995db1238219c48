/*
 * Exposes the TpmPublic template that a TPM primary key is created from.
 */
using Tpm2Lib;

namespace ServiceLibrary.Implementation.Security.Tpm
{
    internal interface ITpm2PrimaryKeyTemplate
    {
        TpmPublic Template { get; }
    }
}
