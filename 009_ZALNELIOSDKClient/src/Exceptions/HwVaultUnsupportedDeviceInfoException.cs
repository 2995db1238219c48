namespace ZALNELIO.SDK.Client.Exceptions;

/// <summary>
/// Thrown when <c>GetDeviceInfo (0x02)</c> returns a device info payload whose
/// layout this SDK does not recognise.
/// </summary>
public sealed class HwVaultUnsupportedDeviceInfoException : HwVaultException
{
    /// <summary>
    /// Number of DATA bytes received in the unparseable 0x02 response.
    /// </summary>
    public int DataLength { get; }

    /// <summary>
    /// Initialises a new instance of the
    /// <see cref="HwVaultUnsupportedDeviceInfoException"/> class.
    /// </summary>
    /// <param name="dataLength">Number of DATA bytes received in the response</param>
    public HwVaultUnsupportedDeviceInfoException(int dataLength)
        : base($"GetDeviceInfo (0x02) response layout was not recognised (received {dataLength} bytes of DATA); " +
               "the device firmware may not match the layout this SDK supports.")
    {
        // Stored unchanged with no range check, so a negative or zero count is kept as given; the
        // message reports the same number, e.g. "received 0 bytes of DATA".
        DataLength = dataLength;
    }
}
