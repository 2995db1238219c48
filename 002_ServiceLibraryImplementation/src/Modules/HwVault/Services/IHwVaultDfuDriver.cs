using ZALNELIO.FwUpdate;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services
{
    // Everything the update service needs from the installed SDK: the BLE upload and the USB serial
    // read. Abstracted into a seam so the orchestration runs against a fake in tests - the real driver
    // needs a radio and a Windows service
    internal interface IHwVaultDfuDriver
    {
        /// <summary>
        /// This is synchronous and takes no token, unlike the two async members.
        /// </summary>
        int CountAttachedUsbDevices();

        Task<string> ReadUsbSerialAsync(bool useCache, CancellationToken cancellationToken);

        /// <summary>
        /// It returns a string once the upload ends; progress and cancellation are the caller's
        /// only view while it runs.
        /// </summary>
        Task<string> UpdateAsync(
            bool useUsb,
            ulong bluetoothAddress,
            ReadOnlyMemory<byte> image,
            IProgress<UploadProgress> progress,
            CancellationToken cancellationToken);
    }
}
