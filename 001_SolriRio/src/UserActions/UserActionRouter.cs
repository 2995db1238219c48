using System;
using System.Threading;
using System.Threading.Tasks;
using Valvavan.ARM;
using SolriRio.Common.Enums;
using SolriRio.Contracts.Core;
using SolriRio.Contracts.Services;
using SolriRio.Core.Modules.HwVault;
using Microsoft.Extensions.Logging;
using ElevationState = SolriRio.Interop.ProcessTokenState;
using SolriRio.Helpers;
using SolriRio.Interop;
using SolriRio.Modules.HwVaultAuthentication;

namespace SolriRio.UserActions
{
    /// <summary>
    /// Orchestrates the execution of a credential or account action triggered by a hotkey or another
    /// keyboard action. Interprets the current foreground window, checks the vault's availability,
    /// and delegates UI interactions and reauthentication to their respective services.
    /// </summary>
    public sealed class UserActionRouter : IUserActionRouter, IDisposable
    {
        #region Constants

        /// <summary>
        /// Milliseconds the gate stays held after every action, whether it succeeded, failed or was
        /// cancelled.
        /// </summary>
        private const int CooldownMs = 500;

        /// <summary>The integrity level of a normal, unelevated process; it stands in for this app's
        /// own level when its token cannot be read.</summary>
        private const uint MediumIntegrityLevel = 0x2000;

        #endregion

        #region Dependencies

        private readonly IForegroundAppInfoProvider _appInfoProvider;
        private readonly ICredentialOrchestrator _credentialOrchestrator;
        private readonly IAddAccountOrchestrator _addAccountOrchestrator;
        private readonly IHwVaultPasswordManagerStore _store;
        private readonly INotificationsService _notifications;
        private readonly IHwVaultReauthentication _reauthentication;
        private readonly IForegroundWindow _foregroundWindow;
        private readonly IProcessTokenIntegrity _processTokens;
        private readonly IHwVaultDisplayCatalog _displayCatalog;
        private readonly ILogger<UserActionRouter> _logger;

        #endregion

        /// <summary>
        /// One action at a time: the count of 1 lets a single hotkey action run, and later presses
        /// are refused, not queued.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);

        public UserActionRouter(
            IForegroundAppInfoProvider appInfoProvider,
            ICredentialOrchestrator credentialOrchestrator,
            IAddAccountOrchestrator addAccountOrchestrator,
            IHwVaultPasswordManagerStore store,
            INotificationsService notifications,
            IHwVaultReauthentication reauthentication,
            IForegroundWindow foregroundWindow,
            IProcessTokenIntegrity processTokens,
            IHwVaultDisplayCatalog displayCatalog,
            ILogger<UserActionRouter> logger)
        {
            _appInfoProvider = appInfoProvider ?? throw new ArgumentNullException(nameof(appInfoProvider));

            _credentialOrchestrator =
                credentialOrchestrator ?? throw new ArgumentNullException(nameof(credentialOrchestrator));

            _addAccountOrchestrator =
                addAccountOrchestrator ?? throw new ArgumentNullException(nameof(addAccountOrchestrator));

            _store = store ?? throw new ArgumentNullException(nameof(store));
            _notifications = notifications ?? throw new ArgumentNullException(nameof(notifications));
            _reauthentication = reauthentication ?? throw new ArgumentNullException(nameof(reauthentication));
            _foregroundWindow = foregroundWindow ?? throw new ArgumentNullException(nameof(foregroundWindow));
            _processTokens = processTokens ?? throw new ArgumentNullException(nameof(processTokens));
            _displayCatalog = displayCatalog ?? throw new ArgumentNullException(nameof(displayCatalog));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task HandleAsync(UserAction action, CancellationToken cancellationToken)
        {
            // The wait is zero with no token, so a press while busy returns at once with the busy
            // toast and never waits.
            if (!await _gate.WaitAsync(TimeSpan.Zero, CancellationToken.None))
            {
                _notifications.Notify("Action_Toast_Busy".Localize(), Strings.ApplicationName, NotificationsTypes.Warning);
                return;
            }

            try
            {
                // Cancellation is swallowed below; every other exception is logged and shown as a
                // generic error toast.
                await ExecuteAsync(action, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is not reported.
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unhandled error in hotkey action {Action}.", action);
                _notifications.Notify("Action_Toast_Error".Localize(), Strings.ApplicationName, NotificationsTypes.Error);
            }
            finally
            {
                // The cooldown runs to completion even on cancellation and holds the gate, so
                // repeated presses during it are turned away.
                await Task.Delay(CooldownMs, CancellationToken.None);
                _gate.Release();
            }
        }

        private async Task ExecuteAsync(UserAction action, CancellationToken cancellationToken)
        {
            // The window is captured first, before any awaits, so the elevation check and the
            // later restore refer to the window the action began in.
            var window = _foregroundWindow.Capture();

            // A credential typed into a form belongs to whatever program holds it: a window of a
            // process running above this app's own token would take the password while this app
            // cannot so much as read that process's name. The check is against the token's
            // integrity level, not the UAC flag.
            if (ReadTokenAboveThisApp(window, action) is { } windowToken)
            {
                _notifications.Notify(
                    WindowAboveThisAppMessageKey(windowToken).Localize(),
                    Strings.ApplicationName,
                    NotificationsTypes.Warning);
                return;
            }

            var appInfo = await _appInfoProvider.GetForegroundAsync(cancellationToken);
            if (appInfo is null)
                return;

            // Compared by process name, case-insensitively; another program with the same
            // executable name is refused as well.
            var selfProcess = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
            if (string.Equals(appInfo.ProcessName, selfProcess, StringComparison.OrdinalIgnoreCase))
            {
                _notifications.Notify(
                    "Action_Toast_SelfWindow".Localize(),
                    Strings.ApplicationName,
                    NotificationsTypes.Warning);
                return;
            }

            var availability = await _store.GetVaultAvailabilityAsync(cancellationToken);
            if (availability == HwVaultStoreAvailability.NoVault)
            {
                // Materialized once so the message key and the title are picked from the same
                // snapshot of devices.
                var displayed = System.Linq.Enumerable.ToList(_displayCatalog.Devices);
                _notifications.Notify(
                    VaultUnavailableMessageKey(displayed).Localize(),
                    VaultUnavailableTitle(displayed),
                    NotificationsTypes.Warning);
                return;
            }

            // Authentication happens before the orchestrators run. For credential actions the
            // captured window is brought back afterwards; when it is lost, nothing is typed.
            if (action == UserAction.AddAccount)
            {
                // A failed or refused authentication ends the action silently; no toast is shown
                // here.
                if (availability == HwVaultStoreAvailability.AuthenticationRequired &&
                    !await _reauthentication.AuthenticateAsync(cancellationToken))
                    return;

                // Not awaited: the add-account flow runs on its own, and the gate and cooldown are
                // released without waiting for it.
                _addAccountOrchestrator.HandleAsync(appInfo, cancellationToken);
                return;
            }

            if (availability == HwVaultStoreAvailability.AuthenticationRequired)
            {
                if (!await _reauthentication.AuthenticateAsync(cancellationToken))
                    return;

                // Authentication takes the focus away, so the original window must be in front
                // again before the orchestrator types into it.
                if (!await RestoreWindowAsync(window, cancellationToken))
                    return;
            }

            // RunAsync is also given the restore step, so a reauthentication prompted while the
            // credential flow runs also brings the window back first.
            await _reauthentication.RunAsync(
                ct => _credentialOrchestrator.HandleAsync(action, appInfo, ct),
                cancellationToken,
                ct => RestoreWindowAsync(window, ct));
        }

        /// <summary>
        /// The foreground window's token when its process runs above this app's integrity level;
        /// otherwise <c>null</c>, also when the window's process or token cannot be read. When this
        /// app's own token cannot be read, the medium integrity level stands in for it.
        /// </summary>
        private ElevationState? ReadTokenAboveThisApp(nint window, UserAction action)
        {
            // An unreadable window pid or token counts as not raised, and the action goes on.
            if (_foregroundWindow.GetProcessId(window) is not { } pid ||
                _processTokens.TryReadState(pid) is not { } windowToken)
            {
                return null;
            }

            // Example: an elevated window at 0x3000 against an own level of 0x2000 is refused; a
            // window at 0x2000 or lower goes on.
            uint ownIntegrityLevel = _processTokens.TryReadState() is { } own
                ? own.IntegrityLevel
                : MediumIntegrityLevel;

            if (windowToken.IntegrityLevel <= ownIntegrityLevel)
                return null;

            _logger.LogInformation(
                "{Action} refused: the foreground window's process runs at integrity level 0x{WindowLevel:X4}, elevated {IsElevated}, above this app's 0x{OwnLevel:X4}.",
                action,
                windowToken.IntegrityLevel,
                windowToken.IsElevated,
                ownIntegrityLevel);

            return windowToken;
        }

        /// <summary>
        /// The resource key of the toast shown for a window whose process runs above this app's own
        /// token: one wording for an elevated process, another for a process raised otherwise.
        /// </summary>
        internal static string WindowAboveThisAppMessageKey(ElevationState windowToken) =>
            windowToken.IsElevated
                ? "Action_Toast_ElevatedWindow"
                : "Action_Toast_RaisedWindow";

        private async Task<bool> RestoreWindowAsync(nint window, CancellationToken cancellationToken)
        {
            // False means the focus could not be returned; the caller then stops and nothing is
            // typed.
            if (await _foregroundWindow.RestoreAsync(window, cancellationToken))
                return true;

            _logger.LogWarning("The window a user action started from could not be brought back after the PIN; nothing is typed.");
            _notifications.Notify("Action_Toast_WindowLost".Localize(), Strings.ApplicationName, NotificationsTypes.Warning);

            return false;
        }

        /// <summary>
        /// The toast's resource key when no credential can be served: the unverified wording when a
        /// connected vault was refused, the no-vault wording otherwise.
        /// </summary>
        internal static string VaultUnavailableMessageKey(
            System.Collections.Generic.IEnumerable<Common.PubSubMessages.HwVault.HwVaultDeviceDto> displayedVaults)
        {
            // Only a device that is both connected and rejected counts; a rejected device that is
            // disconnected yields the no-vault wording.
            bool connectedVaultRefused = System.Linq.Enumerable.Any(
                displayedVaults,
                d => d.IsConnected && d.IsStatusRejected);

            return connectedVaultRefused
                ? "Action_Toast_VaultUnverified"
                : "Action_Toast_NoVaultConnected";
        }

        /// <summary>
        /// The toast's title: built from the name of a connected vault that was refused, the
        /// product name otherwise.
        /// </summary>
        internal static string VaultUnavailableTitle(
            System.Collections.Generic.IEnumerable<Common.PubSubMessages.HwVault.HwVaultDeviceDto> displayedVaults)
        {
            // Uses the same condition as VaultUnavailableMessageKey, so the title names a device
            // exactly when the unverified wording is used.
            var refused = System.Linq.Enumerable.FirstOrDefault(
                displayedVaults,
                d => d.IsConnected && d.IsStatusRejected);

            return refused is null
                ? Strings.ApplicationName
                : Common.PubSubMessages.HwVault.HwVaultToastTitle.From(refused.DeviceName);
        }

        /// <summary>
        /// Disposes the gate only; an action still in its cooldown would throw on Release after
        /// this.
        /// </summary>
        public void Dispose() => _gate.Dispose();
    }
}
