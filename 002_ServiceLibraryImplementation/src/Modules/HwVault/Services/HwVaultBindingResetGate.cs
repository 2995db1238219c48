/*
 * Gates device binding on whether HwVaultServerAnchor reports the device as held, and asks the
 * user, through a pub/sub message, whether the device may be reset. IsResetRequired only checks
 * and logs. TryRequestResetAsync publishes the request and returns without waiting for an answer.
 * The answer comes back later as an outcome message, handled by the subscription the constructor
 * registers. Only a decline for a device that is still connected leads to the connection being
 * ended through the binding-failure handler.
 */
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Common.Utils;
using ZALNELIO.SDK.Client.Device;
using ZALNELIO.SDK.Client.Management;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services;

/// <summary>
/// Decides whether the PC-held-topology gate applies to a device and, when it
/// does, drives the reset round-trip with the user.
/// </summary>
internal sealed class HwVaultBindingResetGate : IHwVaultBindingResetGate
{
    private readonly IHwVaultManager _hwVaultManager;
    private readonly IHwVaultBindingFailureHandler _bindingFailure;
    private readonly IMetaPubSub _metaPubSub;
    private readonly ILogger<HwVaultBindingResetGate> _log;

    /// <summary>
    /// The fields are assigned before the subscription is registered, because OnResetOutcomeAsync
    /// reads _hwVaultManager and _bindingFailure as soon as an outcome message can arrive.
    /// </summary>
    public HwVaultBindingResetGate(
        IHwVaultManager hwVaultManager,
        IHwVaultBindingFailureHandler bindingFailure,
        IMetaPubSub metaPubSub,
        ILogger<HwVaultBindingResetGate> log)
    {
        _hwVaultManager = hwVaultManager ?? throw new ArgumentNullException(nameof(hwVaultManager));
        _bindingFailure = bindingFailure ?? throw new ArgumentNullException(nameof(bindingFailure));
        _metaPubSub = metaPubSub ?? throw new ArgumentNullException(nameof(metaPubSub));
        _log = log ?? throw new ArgumentNullException(nameof(log));

        // The consent outcome is handled through the safe-handler factory.
        _metaPubSub.Subscribe<HwVaultBindingResetOutcomeMessage>(
            MetaPubSubUtils.GetSafeHandler<HwVaultBindingResetOutcomeMessage>(OnResetOutcomeAsync, _log), null);
    }

    public bool IsResetRequired(IHwVaultDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);

        // The decision rests entirely on HwVaultServerAnchor.IsHeld; the label and epoch are read
        // only for the log line, which prints "(none)" for a null label.
        bool required = HwVaultServerAnchor.IsHeld(device);
        _log.LogInformation(
            "Binding reset: {HwVault} reports server label '{ServerLabel}' at epoch {DeviceEpoch}; reset required = {ResetRequired}",
            device.Id, device.ServerLabel ?? "(none)", device.DeviceEpoch, required);
        return required;
    }

    public async Task<bool> TryRequestResetAsync(IHwVaultDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);

        _log.LogInformation("Binding reset: requesting device reset for {HwVault}", device.Id);

        // The message carries device.WindowsDeviceId, not device.Id, so the outcome message's
        // HwVaultId comes back in that form. An empty label is sent as null, so listeners see one
        // "no label" value.
        await MetaPubSubUtils.SafePublish(_metaPubSub, new HwVaultBindingResetRequiredMessage
        {
            HwVaultId = device.WindowsDeviceId,
            CurrentServerLabel = string.IsNullOrEmpty(device.ServerLabel) ? null : device.ServerLabel,
        }, _log);

        // True means only that the publish call finished; the user's choice arrives separately in
        // OnResetOutcomeAsync.
        return true;
    }

    /// <summary>
    /// Every outcome other than Declined is ignored here.
    /// </summary>
    private async Task OnResetOutcomeAsync(HwVaultBindingResetOutcomeMessage msg)
    {
        if (msg.Outcome != HwVaultBindingResetOutcome.Declined)
            return;

        // The device may instead have been torn down while the toast was up.
        if (_hwVaultManager.TryGetConnectedDevice(msg.HwVaultId) == null)
            return;

        // GetVaultId turns the Windows device id from the message into the vault id for logging.
        _log.LogInformation("Binding reset: declined by user for {HwVault}; ending the connection",
            _hwVaultManager.GetVaultId(msg.HwVaultId));

        await _bindingFailure.EndConnectionAsync(msg.HwVaultId, HwVaultBindingFailureReason.ResetDeclined);
    }
}
