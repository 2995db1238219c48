/*
 * Hands out the Tpm2Device through which TPM commands are sent.
 */
using Tpm2Lib;

namespace ServiceLibrary.Implementation.Security.Tpm
{
    internal interface ITpmDeviceFactory
    {
        Tpm2Device GetTpmDevice();
    }
}
