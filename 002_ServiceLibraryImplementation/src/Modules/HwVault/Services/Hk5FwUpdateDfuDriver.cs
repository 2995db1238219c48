/*
 * Talks through the firmware-update SDK to one kind of USB device, identified by a fixed vendor
 * and product ID pair. It can count attached units, read a unit's serial number with a
 * per-identity cache, and upload a firmware image over USB or Bluetooth. Only the serial cache is
 * shared between calls, and every read or write of it happens under the lock. UpdateAsync opens
 * and disposes its own client on each call, so updates keep no connection between them.
 */
using ZALNELIO.FwUpdate;
using Microsoft.Extensions.Logging;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services;

// Wraps the SDK's 'ZALNELIO.FwUpdate' types: connects to the dongle, uploads the image, and reads the
// dongle's serial number off USB.
internal sealed class Hk5FwUpdateDfuDriver : IHwVaultDfuDriver
{
    private readonly ILogger<Hk5FwUpdateDfuDriver> _logger;

    // The serial is cached against the dongle's USB identity (the parent node's instance ID); a
    // different identity triggers a fresh read.
    private string _cachedInstanceId;
    private string _cachedSerial;
    private readonly object _cacheSync = new();

    public Hk5FwUpdateDfuDriver(ILogger<Hk5FwUpdateDfuDriver> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public int CountAttachedUsbDevices()
    {
        // This is the same vendor and product ID pair that ReadUsbSerialAsync filters on, and a
        // new connector is built on each call.
        var connector = new UsbSmpConnector(6421, 21004, _logger);
        return connector.CountAttachedDevices();
    }

    // No single candidate, or a failed read, gives 'null'; cancellation is passed on.
    public async Task<string> ReadUsbSerialAsync(bool useCache, CancellationToken cancellationToken)
    {
        var properties = UsbPorts.Enumerator.Enumerate()
            .Where(d => d.VendorId == 6421 && d.ProductId == 21004).ToList();
        // Zero matches and two or more matching devices both give null, because the serial could
        // not be tied to a single unit.
        if (properties.Count != 1)
            return null;

        var key = properties[0];

        if (useCache)
        {
            lock (_cacheSync)
            {
                // The identity is compared case-insensitively, and a match returns the stored
                // serial without contacting the device.
                if (string.Equals(_cachedInstanceId, key.ParentInstanceId, StringComparison.OrdinalIgnoreCase))
                    return _cachedSerial;
            }
        }

        try
        {
            var description = await new DeviceInspector(_logger).DescribeAsync(key, cancellationToken);
            var serial = description.Serial.IsStated ? description.Serial.Value : null;

            // Only a stated serial is cached, so a device that reports none is read again on the
            // next call, even when useCache is true.
            if (serial != null)
            {
                lock (_cacheSync)
                {
                    _cachedInstanceId = key.ParentInstanceId;
                    _cachedSerial = serial;
                }
            }

            return serial;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.LogWarning("Reading the serial number of the key on USB failed: {Reason}", ex.Message);
            return null;
        }
    }

    public async Task<string> UpdateAsync(
        bool useUsb,
        ulong bluetoothAddress,
        ReadOnlyMemory<byte> image,
        IProgress<UploadProgress> progress,
        CancellationToken cancellationToken)
    {
        // Over USB the scan options carry no address; over Bluetooth the address selects which
        // device to connect to.
        var options = useUsb
            ? new ScanOptions()
            : new ScanOptions { DeviceAddress = bluetoothAddress };

        var client = useUsb
            ? await FirmwareUpdateClient.ConnectUsbAsync(_logger, options, cancellationToken)
            : await FirmwareUpdateClient.ConnectAsync(_logger, options, cancellationToken);

        try
        {
            var result = await client.UpdateAsync(
                image,
                progress,
                new UpdateOptions(),
                stages: null,
                cancellationToken);
            // The method returns the version the device reports as running once the upload ends.
            return result.RunningVersion;
        }
        finally
        {
            // The client is disposed whether the upload succeeds, throws or is canceled, so each
            // call releases its own connection.
            await client.DisposeAsync().ConfigureAwait(false);
        }
    }
}
