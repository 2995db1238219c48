/*
 * Returns a new TbsDevice on each call, reaching the platform TPM through Windows TPM Base
 * Services.
 */
using Tpm2Lib;

namespace ServiceLibrary.Implementation.Security.Tpm
{
    internal class TpmDeviceFactory : ITpmDeviceFactory
    {
        public Tpm2Device GetTpmDevice()
        {
            // For Windows TBS
            return new TbsDevice();
        }
    }
}
