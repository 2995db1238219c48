/*
 * Maps the end of a connection attempt to a translated text and shows it as a failure notification
 * through the client UI. A run result goes through RunMessageKey, and its exit kind alone decides
 * whether anything is shown. A pre-run failure goes through PreRunMessageKey, where the current
 * transport can change the wording. An unreadable device is formatted straight from its name. Each
 * toast is titled by the vault manager's title for the Windows device ID, or by the device name in
 * the unreadable-device case.
 */
using SolriRio.Common.Enums;
using SolriRio.Common.Localize;
using SolriRio.Common.PubSubMessages.HwVault;
using ZALNELIO.SDK.Client.Management;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.ClientUi;
using ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Transport;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services;

/// <summary>
/// Turns a connection attempt's <see cref="HwVaultConnectionWorkflowResult"/>, a pre-run failure
/// (<see cref="HwVaultPreRunFailure"/>) or an unreadable device into a message the user can read, and shows it.
/// </summary>
internal sealed class HwVaultAttemptFailureReporter : IHwVaultAttemptFailureReporter
{
    private readonly IClientUiProxyManager _clientUi;
    private readonly IHwVaultTransportSelection _transportSelection; // The active transport decides the wording of a missing-link failure.
    private readonly IHwVaultManager _hwVaultManager;
    private readonly ILogger<HwVaultAttemptFailureReporter> _logger;

    public HwVaultAttemptFailureReporter(IClientUiProxyManager clientUi, IHwVaultTransportSelection transportSelection, IHwVaultManager hwVaultManager, ILogger<HwVaultAttemptFailureReporter> logger)
    {
        _clientUi = clientUi ?? throw new ArgumentNullException(nameof(clientUi));
        _transportSelection = transportSelection ?? throw new ArgumentNullException(nameof(transportSelection));
        _hwVaultManager = hwVaultManager ?? throw new ArgumentNullException(nameof(hwVaultManager));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public Task ReportRunAsync(HwVaultConnectionWorkflowResult result, string windowsDeviceId)
    {
        ArgumentNullException.ThrowIfNull(result);
        // A null message means the exit kind is silent, so nothing is shown and an already
        // completed task is returned.
        var message = RunMessage(result);
        if (message == null)
        {
            _logger.LogDebug("Attempt failure report: exit kind {ExitKind} is silent.", result.Kind);
            return Task.CompletedTask;
        }

        _logger.LogInformation("Attempt failure report: exit kind {ExitKind}, workstation locked {WasLocked}.", result.Kind, result.WasWorkstationLocked);
        // Run failures are shown as warnings, while pre-run failures are shown as errors.
        return _clientUi.ReportFailureAsync(message, NotificationsTypes.Warning, HwVaultManagerToastTitleExtensions.GetToastTitle(_hwVaultManager, windowsDeviceId));
    }

    public Task ReportPreRunAsync(HwVaultPreRunFailure failure, string windowsDeviceId)
    {
        // The transport is read at report time, so the wording follows whichever transport is
        // active when the failure is reported.
        var key = PreRunMessageKey(failure, _transportSelection.Current);
        _logger.LogInformation("Attempt failure report: manual connection ended before a run, {Failure}.", failure);
        return _clientUi.ReportFailureAsync(TranslationSource.Instance[key], NotificationsTypes.Error, HwVaultManagerToastTitleExtensions.GetToastTitle(_hwVaultManager, windowsDeviceId));
    }

    public Task ReportUnsupportedDeviceAsync(string deviceName)
    {
        var title = HwVaultToastTitle.From(deviceName);
        _logger.LogInformation("Attempt failure report: the device information of {DeviceName} could not be read.", title);
        // The title fills the {0} placeholder of the translated text and also serves as the toast
        // title.
        var message = string.Format(TranslationSource.Instance["HwVault.Compatibility.DeviceInfoUnsupported"], title);
        return _clientUi.ReportFailureAsync(message, NotificationsTypes.Warning, title);
    }

    /// <summary>
    /// Which message a pre-run failure shows; a missing link over the dongle names the dongle.
    /// </summary>
    internal static string PreRunMessageKey(HwVaultPreRunFailure failure, HwVaultTransport transport)
    {
        // For example, NoLink over the Dongle transport picks the ".Dongle" key, while NoLink over
        // any other transport uses the plain NoLink key. Any failure other than DeviceNotFound and
        // NoLink gets the generic Failed key.
        return failure switch
        {
            HwVaultPreRunFailure.DeviceNotFound => "HwVault.ManualConnection.DeviceNotFound",
            HwVaultPreRunFailure.NoLink => transport == HwVaultTransport.Dongle ? "HwVault.ManualConnection.NoLink.Dongle" : "HwVault.ManualConnection.NoLink",
            _ => "HwVault.ManualConnection.Failed",
        };
    }

    /// <summary>
    /// Which message key an exit kind shows, or NULL when it has none.
    /// </summary>
    /// <remarks>
    /// VaultStatusRejected, FirmwareOutdated and ClientOutdated have a key only while the workstation was locked.
    /// </remarks>
    internal static string RunMessageKey(HwVaultConnectionWorkflowExitKind kind, bool wasWorkstationLocked)
    {
        // Kinds not listed here fall to the null arm. So do VaultStatusRejected, FirmwareOutdated
        // and ClientOutdated when the workstation was not locked.
        return kind switch
        {
            HwVaultConnectionWorkflowExitKind.DeviceInitializationTimeout => "HwVault.Initialization.Timeout",
            HwVaultConnectionWorkflowExitKind.IdentityValidationFailed => "HwVault.Initialization.IdentityValidationFailed",
            HwVaultConnectionWorkflowExitKind.VaultStatusRejected when wasWorkstationLocked => "HwVault.Status.Rejected",
            HwVaultConnectionWorkflowExitKind.VaultNotFoundOnServer => "HwVault.Status.VaultNotFoundOnServer",
            HwVaultConnectionWorkflowExitKind.VaultNotAssigned => "HwVault.VaultOwnerInfo.NotAssigned",
            HwVaultConnectionWorkflowExitKind.ServerVerdictUnavailable => "HwVault.Status.ServerUnavailable",
            HwVaultConnectionWorkflowExitKind.WorkstationNotApproved => "HwVault.Status.WorkstationNotApproved",
            HwVaultConnectionWorkflowExitKind.FirmwareOutdated when wasWorkstationLocked => "HwVault.Compatibility.FirmwareOutdated",
            HwVaultConnectionWorkflowExitKind.ClientOutdated when wasWorkstationLocked => "HwVault.Compatibility.ClientOutdated",
            HwVaultConnectionWorkflowExitKind.BindingRequiresReset => "HwVault.Binding.ResetRequired",
            HwVaultConnectionWorkflowExitKind.ServerWipeRequiresSignIn => "HwVault.ServerWipe.RequiresSignIn",
            HwVaultConnectionWorkflowExitKind.ServerWipeNotCompleted => "HwVault.ServerWipe.NotCompleted",
            HwVaultConnectionWorkflowExitKind.WorkstationUnlockSkipped => "HwVault.Unlock.NoCredentials",
            HwVaultConnectionWorkflowExitKind.WorkstationUnlockFailed => "HwVault.Unlock.Failed",
            HwVaultConnectionWorkflowExitKind.WorkstationUnlockAccountNotSelected => "HwVault.Unlock.AccountNotSelected",
            HwVaultConnectionWorkflowExitKind.WorkstationUnlockPasswordNotEntered => "HwVault.Unlock.PasswordNotEntered",
            HwVaultConnectionWorkflowExitKind.WorkstationUnlockPasswordRejected => "HwVault.Unlock.PasswordRejected",
            HwVaultConnectionWorkflowExitKind.UnexpectedError => "HwVault.Error.UnexpectedError",
            _ => null,
        };
    }

    /// <summary>
    /// The translated message for a run's result; three kinds without a key fall back to the result's own failure
    /// text, every other kind without a key is silent.
    /// </summary>
    private static string RunMessage(HwVaultConnectionWorkflowResult result)
    {
        // When the exit kind has a key, the translated text of that key always wins over the
        // result's FailureText.
        var key = RunMessageKey(result.Kind, result.WasWorkstationLocked);
        if (key != null)
            return TranslationSource.Instance[key];

        // FirmwarePackageInvalid never has a key, so it always shows FailureText. The two outdated
        // kinds reach this point only when the workstation was not locked; for example,
        // FirmwareOutdated with wasWorkstationLocked false shows FailureText, while the locked
        // case shows the translated key.
        return result.Kind is HwVaultConnectionWorkflowExitKind.FirmwareOutdated
            or HwVaultConnectionWorkflowExitKind.FirmwarePackageInvalid
            or HwVaultConnectionWorkflowExitKind.ClientOutdated
            ? result.FailureText
            : null;
    }
}
