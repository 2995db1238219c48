using System.Security.Cryptography.X509Certificates;
using ZALNELIO.Protocol;
using Microsoft.Extensions.Logging;

namespace ZALNELIO.FwUpdate;

/// <summary>
/// Fills a <see cref="DeviceDescription"/> by asking the instrument.
/// </summary>
/// <remarks>
/// <para>
/// The image state arrives by an SMP image-state request, run through its own
/// connector with the session disposed straight away. The key identity arrives
/// by the ZALNELIO command channel; a dongle is asked for its version reply on its
/// command port instead.
/// </para>
/// <para>
/// Best effort throughout: a device that does not answer one of the channels
/// simply leaves the facts that channel would have given unavailable.
/// </para>
/// </remarks>
public sealed class DeviceInspector
{
    /// <summary>
    /// Product ID that marks a dongle rather than a key; a dongle is asked over its serial version
    /// verb instead of the command channel.
    /// </summary>
    private const int DonglePid = 21005;

    private readonly ILogger _logger;
    private readonly string _defaultModelCode;

    public DeviceInspector(ILogger? logger = null, string? defaultModelCode = null)
    {
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        // Until the command channel says otherwise the model code is only assumed, so a key that
        // never answers still carries this default.
        _defaultModelCode = defaultModelCode ?? "ZALNELIO0";
    }

    /// <summary>Describes the given device.</summary>
    public async Task<DeviceDescription> DescribeAsync(
        UsbDeviceInfo device, CancellationToken cancellationToken = default)
    {
        // What the chip says through SMP is what is running.
        var image = await TryReadImageStateAsync(device, cancellationToken).ConfigureAwait(false);

        // The variant starts from what the USB device reports, the version from
        // the active image; the command channel below may override or fill them.
        var variant = device.Variant is { } v
            ? DeviceFact.Derived(v) : DeviceFact.Unavailable();
        // An empty version string counts as no version, so the command channel's block can still
        // fill it in below.
        var firmware = image?.Active?.Version is { Length: > 0 } installed
            ? DeviceFact.Stated(installed) : DeviceFact.Unavailable();
        var serial = DeviceFact.Unavailable();
        // Assumed rather than Unavailable: later steps replace it with Stated, or with
        // NotProgrammed when a device answered without one.
        var modelCode = DeviceFact.Assumed(_defaultModelCode);
        var provisioned = DeviceFact.Unavailable();
        var deviceEpoch = DeviceFact.Unavailable();
        // Stays null for a dongle and for a key whose identity block was not read, so callers can
        // tell "not signed" from "not known".
        bool? attested = null;

        if (device.CommandPortName is { } commandPort)
        {
            // The dongle check goes by product ID alone; any other device with a command port is
            // treated as a key.
            if (device.ProductId == DonglePid)
            {
                var dongle = UsbPorts.ReadDongleVersion(commandPort);
                // A dongle that does not answer has no identity to speak of, and the
                // reply's absent fields collapse individually, so an older dongle
                // loses its serial without losing its identity.
                if (dongle is not null)
                {
                    if (dongle.Variant is { Length: > 0 } derivedFromDongle)
                        variant = DeviceFact.Stated(derivedFromDongle);
                    if (dongle.Version is { Length: > 0 } dongleVersion)
                        firmware = DeviceFact.Stated(dongleVersion);
                    // Unlike variant and version, serial and model code are overwritten outright,
                    // since a dongle that answered without them has none programmed.
                    serial = dongle.Serial is { Length: > 0 } programmed
                        ? DeviceFact.Stated(programmed) : DeviceFact.NotProgrammed();
                    modelCode = dongle.ModelCode is { Length: > 0 } heldCode
                        ? DeviceFact.Stated(heldCode) : DeviceFact.NotProgrammed();
                    // The dongle does not report provisioning, so that flag stays
                    // Unavailable.
                }
            }
            else
            {
                var identity = ReadKeyIdentity(commandPort);
                // These three are taken whole from the key's reading, including its Unavailable
                // values when the key stayed silent.
                provisioned = identity.Provisioned;
                serial = identity.Serial;
                attested = identity.Attested;

                // Firmware that reports its variant is told, whatever the USB
                // device said.
                if (identity.Variant is { Length: > 0 } reported)
                {
                    variant = DeviceFact.Stated(reported);
                }

                if (identity.ModelCode is { Length: > 0 } modelCodeHeld)
                {
                    modelCode = DeviceFact.Stated(modelCodeHeld);
                }
                else if (identity.HasBlock)
                {
                    // A block that answers without one holds no model code, unlike
                    // a key that never answered at all.
                    modelCode = DeviceFact.NotProgrammed();
                }

                // SMP's report is kept; the block's version fills in only where
                // it is missing.
                if (firmware is { HasValue: false }
                    && identity.Version is { Length: > 0 } operational)
                {
                    // Only reached when SMP gave no active version, so a running image's own
                    // report is never overridden by the block.
                    firmware = DeviceFact.Stated(operational);
                }

                if (identity.DeviceEpoch is { } epoch)
                {
                    // Invariant culture keeps the epoch free of locale digit grouping or other
                    // formatting.
                    deviceEpoch = DeviceFact.Stated(
                        epoch.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }
        }

        return new DeviceDescription(
            device, variant, firmware, serial, modelCode, provisioned, deviceEpoch, image, attested);
    }

    /// <summary>
    /// Reads the programming flags and the identity block over the command
    /// channel, and the certificate's subject behind them.
    /// </summary>
    /// <remarks>
    /// The whole exchange sits inside one try, so a port that fails to open or
    /// stays silent is read as a key without a known identity.
    /// </remarks>
    private KeyIdentity ReadKeyIdentity(string commandPort)
    {
        // The fallback for every early return; later branches copy it with only Serial and
        // Provisioned changed, so HasBlock stays false and Attested null.
        var none = new KeyIdentity(
            DeviceFact.Unavailable(), DeviceFact.Unavailable(),
            false, null, null, null, null, null);
        try
        {
            using var channel = new Hk5CommandChannel(commandPort);

            // STATUS, ahead of anything that can refuse.
            var flags = channel.TryGetStatusFlags();
            // A key that does not answer STATUS is asked nothing further.
            if (flags is not { } bits) return none;

            // The flags are kept even when later requests fail, so an unprogrammed key still
            // reports whether it holds a certificate.
            var provisioned = DeviceFact.Stated((bits & Hk5CommandChannel.ProvisionedFlag) != 0 ? "yes" : "no");
            var programmed = (bits & Hk5CommandChannel.SerialProgrammedFlag) != 0;

            var block = channel.TryGetDeviceInfo();
            if (block is not null)
            {
                // A block with an empty serial is the key before its programming
                // step.
                return new KeyIdentity(
                    block.SerialNumber is { Length: > 0 } s
                        ? DeviceFact.Stated(s) : DeviceFact.NotProgrammed(),
                    provisioned,
                    HasBlock: true,
                    block.IsSigned,
                    block.Variant,
                    block.FirmwareVersion,
                    block.ModelCode,
                    block.DeviceEpoch);
            }

            // No block and no programmed serial: there is nothing to show beyond
            // the flags.
            if (!programmed) return none with { Serial = DeviceFact.NotProgrammed(), Provisioned = provisioned };

            // Asked only when the serial flag is set and no block came back; a refused or empty
            // certificate leaves the serial as not programmed.
            var certificate = channel.TryGetCertificateDer();
            if (certificate is null)
                return none with { Serial = DeviceFact.NotProgrammed(), Provisioned = provisioned };

            // Without a block, the certificate's Subject CN is what identifies
            // the key.
            var name = TryReadSubjectCommonName(certificate);
            // A certificate that parses but has no usable CN leaves the serial Unavailable rather
            // than NotProgrammed, because the flag said one was programmed.
            return none with
            {
                Serial = name is { Length: > 0 } n ? DeviceFact.Stated(n) : DeviceFact.Unavailable(),
                Provisioned = provisioned,
            };
        }
        catch (Exception ex) when (
            ex is InvalidOperationException or TimeoutException or IOException
                or UnauthorizedAccessException)
        {
            // Logged at debug only, because a silent port is an expected answer from a best-effort
            // read.
            _logger.LogDebug(ex,
                "The command channel on {Port} did not answer.", commandPort);
            return none;
        }
    }

    /// <summary>
    /// The certificate's Subject CN, or <c>null</c> when the certificate does
    /// not parse or has none.
    /// </summary>
    /// <remarks>
    /// This parse reads identity, not trust: nothing here validates the chain.
    /// </remarks>
    internal static string? TryReadSubjectCommonName(byte[] der)
    {
        try
        {
            using var certificate = X509CertificateLoader.LoadCertificate(der);
            // SimpleName falls back to other subject attributes when there is no CN;
            // whitespace-only results are treated as none.
            var common = certificate.GetNameInfo(X509NameType.SimpleName, false);
            return string.IsNullOrWhiteSpace(common) ? null : common;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// SMP's reading of the slots, or <c>null</c> when there is no SMP conversation
    /// to be had.
    /// </summary>
    /// <remarks>
    /// No SMP port means nothing is asked. The failures SMP can absorb – bytes
    /// that were never SMP, and the session giving way – are read as the
    /// instrument not offering the report this time, like the command channel's.
    /// </remarks>
    private async Task<ImageState?> TryReadImageStateAsync(
        UsbDeviceInfo device, CancellationToken cancellationToken)
    {
        // A device with no SMP port skips the request entirely, and no connection is attempted.
        if (device.SmpPortName is not { } port) return null;

        try
        {
            // The client is disposed as soon as the state is read, so the SMP session is not held
            // while the command channel is used.
            await using var client = await FirmwareUpdateClient.ConnectAsync(
                new UsbDirectSmpConnector(port, _logger), _logger, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            return await client.GetImageStateAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (
            ex is SmpException or IOException or InvalidOperationException
                or UnauthorizedAccessException or TimeoutException)
        {
            _logger.LogDebug(ex, "SMP on {Port} did not answer an image-state request.", port);
            return null;
        }
    }

    /// <summary>How the command channel read a device that is one.</summary>
    /// <param name="Attested">
    /// Whether the key's identity block is signed; <c>null</c> when no block
    /// was read.
    /// </param>
    private readonly record struct KeyIdentity(
        DeviceFact Serial, DeviceFact Provisioned,
        bool HasBlock, bool? Attested,
        string? Variant, string? Version,
        string? ModelCode, uint? DeviceEpoch);
}
