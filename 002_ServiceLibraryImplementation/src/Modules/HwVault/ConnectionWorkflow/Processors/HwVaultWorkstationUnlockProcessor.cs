using SolriRio.Common;
using SolriRio.Common.Localize;
using SolriRio.Common.PasswordManager;
using SolriRio.Common.PasswordManager.Storage;
using SolriRio.Common.Workstation;
using ZALNELIO.SDK.Client.Device;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.ClientUi;
using ServiceLibrary.Implementation.Modules.CredentialProvider;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow.Processors
{
    /// <summary>
    /// Performs ZALNELIO workstation unlock once a vault has been authorized.
    /// </summary>
    internal sealed class HwVaultWorkstationUnlockProcessor : IHwVaultWorkstationUnlockProcessor
    {
        /// <summary>
        /// Flow: load accounts, narrow them to unlock accounts with a login, pick one (prompting
        /// only when there are several), then log on with the stored secret or with one the user
        /// types.
        /// </summary>
        private readonly TimeProvider _timeProvider;
        private readonly IClientUiProxyManager _clientUi;
        private readonly IWorkstationInfoProvider _workstationInfoProvider;
        private readonly ILoggerFactory _loggerFactory;
        private readonly ILogger<HwVaultWorkstationUnlockProcessor> _logger;

        public HwVaultWorkstationUnlockProcessor(
            TimeProvider timeProvider,
            IClientUiProxyManager clientUi,
            IWorkstationInfoProvider workstationInfoProvider,
            ILoggerFactory loggerFactory,
            ILogger<HwVaultWorkstationUnlockProcessor> logger)
        {
            _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
            _clientUi = clientUi ?? throw new ArgumentNullException(nameof(clientUi));
            _workstationInfoProvider = workstationInfoProvider ?? throw new ArgumentNullException(nameof(workstationInfoProvider));
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <inheritdoc />
        public async Task<HwVaultWorkstationUnlockOutcome> UnlockWorkstation(
            string vaultId,
            IHwVaultDevice session,
            IWorkstationUnlocker unlocker,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(session);
            ArgumentNullException.ThrowIfNull(unlocker);

            // The device session is wrapped in an account storage and handed to a password
            // manager built around it.
            var accountStorage = new HwVaultAccountStorage(session);
            // The password manager is built per call around this session's storage, so it never
            // outlives the device session it was given.
            IPasswordManagerService passwordManager = new PasswordManagerService(
                accountStorage,
                _timeProvider,
                _loggerFactory.CreateLogger<PasswordManagerService>());

            IReadOnlyList<AccountRecord> accounts;
            try
            {
                // Any load failure, cancellation included, is reported as NoCredentials rather
                // than thrown, so a cancelled load and an empty device look the same to the
                // caller.
                accounts = await passwordManager.LoadAccountsAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "ZALNELIO workstation unlock: skipped — failed to load accounts ({HwVault}).", vaultId);
                return HwVaultWorkstationUnlockOutcome.NoCredentials;
            }

            // Only unlock accounts with a login qualify as unlock choices.
            List<AccountRecord> candidates = accounts
                .Where(a => a.IsUnlockAccount && !string.IsNullOrWhiteSpace(a.Login))
                .ToList();

            // An empty device and a device whose unlock accounts all lack a login both end here.
            if (candidates.Count == 0)
            {
                _logger.LogWarning(
                    "ZALNELIO workstation unlock: skipped — no unlock account with a login on the device ({HwVault}, {AccountCount} account(s) read).",
                    vaultId, accounts.Count);
                return HwVaultWorkstationUnlockOutcome.NoCredentials;
            }

            AccountRecord? account;
            // A single candidate is used without a prompt, so the user never sees a one-item list.
            if (candidates.Count == 1)
            {
                account = candidates[0];
                _logger.LogInformation(
                    "ZALNELIO workstation unlock: one unlock account on the device; using it without asking ({HwVault}).",
                    vaultId);
            }
            else
            {
                account = await SelectAccountAsync(vaultId, candidates, cancellationToken).ConfigureAwait(false);
                if (account is null)
                {
                    return HwVaultWorkstationUnlockOutcome.SelectionAbandoned;
                }
            }

            byte[] passwordBytes;
            try
            {
                // As with loading, any read failure, cancellation included, becomes NoCredentials.
                passwordBytes = await passwordManager.GetPasswordAsync(account.StorageId, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "ZALNELIO workstation unlock: skipped — failed to read unlock account password ({HwVault}).", vaultId);
                return HwVaultWorkstationUnlockOutcome.NoCredentials;
            }

            // A null or empty secret counts as "not stored" and sends the user to the password
            // prompt, not to a logon with an empty password.
            if (passwordBytes is null || passwordBytes.Length == 0)
            {
                // No stored secret: ask the user once, try it, and store it on success.
                _logger.LogInformation(
                    "ZALNELIO workstation unlock: unlock account has no stored password; asking the user for one ({HwVault}).",
                    vaultId);
                return await CollectPasswordAndUnlockAsync(
                    vaultId, account, passwordManager, unlocker, cancellationToken).ConfigureAwait(false);
            }

            string password = Encoding.UTF8.GetString(passwordBytes);

            // This is the last point where cancellation is honoured; the logon request itself
            // takes no token.
            cancellationToken.ThrowIfCancellationRequested();

            _logger.LogInformation("ZALNELIO workstation unlock: sending logon request ({HwVault}).", vaultId);
            LogonResultWait result = await unlocker.SendLogonRequest(
                LogonNameOf(account), password, previousPassword: string.Empty).ConfigureAwait(false);

            if (result == LogonResultWait.Accepted)
            {
                _logger.LogInformation("ZALNELIO workstation unlock: SendLogonRequest reported success ({HwVault}).", vaultId);
                return HwVaultWorkstationUnlockOutcome.LogonSucceeded;
            }

            // Every result other than Accepted, whatever its kind, is reported as LogonRejected.
            _logger.LogWarning("ZALNELIO workstation unlock: SendLogonRequest reported failure ({HwVault}).", vaultId);
            return HwVaultWorkstationUnlockOutcome.LogonRejected;
        }

        /// <summary>
        /// Asks the user for the password of the chosen unlock account, tries it, and — only when
        /// the logon succeeds — stores it as that account's secret. That guarantee is what
        /// keeps a wrong guess from overwriting a working secret.
        /// </summary>
        private async Task<HwVaultWorkstationUnlockOutcome> CollectPasswordAndUnlockAsync(
            string vaultId,
            AccountRecord account,
            IPasswordManagerService passwordManager,
            IWorkstationUnlocker unlocker,
            CancellationToken cancellationToken)
        {
            // Close the account list, if one is open, before prompting for the password.
            await _clientUi.HideAccountSelectionAsync().ConfigureAwait(false);

            // The notification goes out before the prompt so the user knows why a password box
            // appears.
            await _clientUi.SendNotificationAsync(
                TranslationSource.Instance["HwVault.Unlock.EnterPassword"],
                2).ConfigureAwait(false);

            // The prompt waits up to 120000 ms (two minutes); the same number appears in the log
            // message below and must be kept in step with it.
            string? password = await _clientUi.GetPasswordAsync(
                vaultId, 120000, cancellationToken).ConfigureAwait(false);

            // An empty answer is treated exactly like a timeout, so an empty password is never
            // tried.
            if (string.IsNullOrEmpty(password))
            {
                _logger.LogWarning(
                    "ZALNELIO workstation unlock: no password was entered within {TimeoutMs} ms ({HwVault}).",
                    120000, vaultId);
                return HwVaultWorkstationUnlockOutcome.PasswordPromptAbandoned;
            }

            cancellationToken.ThrowIfCancellationRequested();

            _logger.LogInformation(
                "ZALNELIO workstation unlock: sending logon request with a password the user typed ({HwVault}).",
                vaultId);
            LogonResultWait result = await unlocker.SendLogonRequest(
                LogonNameOf(account), password, previousPassword: string.Empty).ConfigureAwait(false);

            // A rejected typed password is not stored, and the existing empty secret stays as it
            // was.
            if (result != LogonResultWait.Accepted)
            {
                _logger.LogWarning(
                    "ZALNELIO workstation unlock: the password the user typed was not accepted ({HwVault}).",
                    vaultId);
                return HwVaultWorkstationUnlockOutcome.PasswordRejected;
            }

            await StoreVerifiedPasswordAsync(vaultId, account, passwordManager, password, cancellationToken).ConfigureAwait(false);
            return HwVaultWorkstationUnlockOutcome.LogonSucceeded;
        }

        /// <summary>
        /// The logon name the unlocker logs onto, derived from the account's login type, its login
        /// and the name of this machine.
        /// </summary>
        private string LogonNameOf(AccountRecord account)
        {
            return UnlockAccountLogin.ToLogonName(
                account.LoginType, account.Login, _workstationInfoProvider.MachineName);
        }

        /// <summary>
        /// Stores a password the user just typed as the account's secret — but only now that
        /// Windows has accepted it, so a wrong guess can never overwrite a working secret. A
        /// failure here is logged and swallowed: the unlock already succeeded, and a write
        /// failure must not turn a successful unlock into a failed one — the price is that
        /// the user will be asked for the password again next time.
        /// </summary>
        private async Task StoreVerifiedPasswordAsync(
            string vaultId,
            AccountRecord account,
            IPasswordManagerService passwordManager,
            string password,
            CancellationToken cancellationToken)
        {
            try
            {
                // The UTF-8 encoding here must match the decoding in UnlockWorkstation, or a
                // stored password would later be read back as a different string.
                await passwordManager.SetPasswordAsync(
                    account.StorageId, Encoding.UTF8.GetBytes(password), cancellationToken).ConfigureAwait(false);

                _logger.LogInformation(
                    "ZALNELIO workstation unlock: stored the verified password on the device ({HwVault}).", vaultId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    ex, "ZALNELIO workstation unlock: signed in, but storing the password on the device failed; the user will be asked again ({HwVault}).",
                    vaultId);
            }
        }

        /// <summary>
        /// Asks the user to choose between several unlock accounts. A candidate is identified by
        /// its record id; the answer is resolved back to a record on the offered slice.
        /// </summary>
        private async Task<AccountRecord?> SelectAccountAsync(
            string vaultId,
            IReadOnlyList<AccountRecord> candidates,
            CancellationToken cancellationToken)
        {
            // At most 16 accounts are offered; for example, with 20 candidates only the first 16
            // in device order can be picked, and the other 4 are unreachable from this prompt.
            IReadOnlyList<AccountRecord> offered = candidates.Count > 16
                ? candidates.Take(16).ToList()
                : candidates;

            if (offered.Count < candidates.Count)
            {
                _logger.LogWarning(
                    "ZALNELIO workstation unlock: offering {OfferedCount} of {CandidateCount} unlock accounts — the credential provider renders no more ({HwVault}).",
                    offered.Count, candidates.Count, vaultId);
            }

            // Items are keyed by the record id in invariant-culture text so the answer can be
            // matched back by an ordinal string compare below.
            List<AccountListItem> items = offered
                .Select(a => new AccountListItem(
                    a.RecordId.ToString(CultureInfo.InvariantCulture),
                    UnlockAccountDisplayText.Compose(a.Login, a.Name)))
                .ToList();

            _logger.LogInformation(
                "ZALNELIO workstation unlock: {CandidateCount} unlock accounts on the device; asking the user to pick one ({HwVault}).",
                items.Count, vaultId);

            string? selectedId = await _clientUi.SelectAccountAsync(
                TranslationSource.Instance["HwVault.Unlock.SelectAccount"],
                items,
                120000,
                cancellationToken).ConfigureAwait(false);

            // A null answer means a timeout or dismissal and is reported as SelectionAbandoned by
            // the caller.
            if (selectedId is null)
            {
                _logger.LogWarning(
                    "ZALNELIO workstation unlock: no account was picked within {TimeoutMs} ms ({HwVault}).",
                    120000, vaultId);
                return null;
            }

            // The answer is matched only against the offered slice, so an id beyond the first 16,
            // or one that was never offered, resolves to nothing.
            AccountRecord? chosen = offered.FirstOrDefault(
                a => a.RecordId.ToString(CultureInfo.InvariantCulture).Equals(selectedId, StringComparison.Ordinal));

            if (chosen is null)
            {
                _logger.LogWarning(
                    "ZALNELIO workstation unlock: answer named account id {AccountId}, which was not offered ({HwVault}).",
                    selectedId, vaultId);
                return null;
            }

            _logger.LogInformation(
                "ZALNELIO workstation unlock: the user picked account id {AccountId} ({HwVault}).",
                selectedId, vaultId);
            return chosen;
        }
    }
}
