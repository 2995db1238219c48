/*
 * Backs the add/edit dialog for one password account. It holds the form fields, their validation
 * errors, the app and URL binding rows and the suggestion lists, and turns them into a
 * SaveAccountRequest. A session starts with InitializeForCreate or InitializeForEdit, which reset
 * every field, fill them in, take a snapshot as the unchanged baseline, and may start background
 * refreshes of binding suggestions and of the current Windows user. Those results come back
 * through PostUi so the bound collections change on the dispatcher thread. Each field change runs
 * a partial On...Changed hook that clears or recomputes its error and calls
 * RefreshPresentationState, which re-raises every derived property; ValidateForSubmit and
 * BuildSaveAccountRequest then check and package the result.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SolriRio.Common.PasswordManager;
using SolriRio.Common.PasswordManager.Storage;
using SolriRio.Common.Utils.WorkstationHelper;
using SolriRio.Contracts.Services;
using SolriRio.Core.PasswordManager;
using SolriRio.Helpers;
using SolriRio.Services;
using Valvavan.ARM;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Dispatching;

namespace SolriRio.ViewModels.PasswordManager
{
    public sealed partial class PasswordAccountDialogViewModel : ObservableRecipient
    {
        private readonly IPasswordSuggestionGenerator _passwordSuggestionGenerator;
        private readonly IOtpQrScanService _otpQrScanService;
        private readonly INotificationsService _appNotificationService;
        private readonly IOpenWindowBindingSuggestionRefresher _bindingSuggestionRefresher;
        /// <summary>
        /// Lets only one RefreshSuggestionsAsync run at a time, so two refreshes cannot interleave
        /// their clearing, sentinel handling and merging of the suggestion lists.
        /// </summary>
        private readonly SemaphoreSlim _dialogSuggestionRefreshLock = new(1, 1);
        /// <summary>
        /// Used by MergeDistinct to decide whether an incoming suggestion is already in a list.
        /// </summary>
        private readonly AppInfoComparer _appInfoComparer = new();
        /// <summary>
        /// Full set of login suggestions, deduplicated and ordinally sorted; LoginSuggestions is
        /// the filtered view of it that is rebuilt as Login changes.
        /// </summary>
        private readonly List<string> _loginSuggestionSource = [];
        private readonly IWindowsEnvironment _windowsEnvironment;
        private readonly IWorkstationHelper _workstationHelper;
        private readonly ILogger<PasswordAccountDialogViewModel> _logger;
        /// <summary>
        /// Dispatcher of the thread that built this view model, or null when that thread has none;
        /// with null, PostUi and the picker resets run their work inline.
        /// </summary>
        private readonly DispatcherQueue _dispatcherQueue;
        /// <summary>
        /// The three sentinels are recognised by reference, never by value, so only these exact
        /// instances are treated as placeholders in the suggestion lists.
        /// </summary>
        private readonly AppInfo _loadingWebsiteSentinel;
        private readonly AppInfo _loadingAppSentinel;
        private readonly AppInfo _customWebsiteSentinel;
        /// <summary>
        /// Field values captured at the end of initialization; HasChanges compares a fresh capture
        /// against it, and BuildLoginTypeForSave reads its account type.
        /// </summary>
        private DialogSnapshot _snapshot;
        /// <summary>
        /// Storage id of the account being edited; it is put into the save request only in Edit
        /// mode.
        /// </summary>
        private byte[]? _editingStorageId;
        private UnlockAccountType _resolvedWindowsAccountType = UnlockAccountType.None;
        private string _resolvedWindowsLogin = string.Empty;
        /// <summary>
        /// Stays false until ResolveCurrentWindowsUserAsync has stored the two resolved values
        /// above; ApplyWindowsUserDefaults falls back to Local until then.
        /// </summary>
        private bool _windowsUserResolved;
        /// <summary>
        /// True only while SetWindowsAccountTypeFromDefault assigns WindowsAccountType, so
        /// OnWindowsAccountTypeChanged can tell a programmatic default from a pick by the user.
        /// </summary>
        private bool _applyingWindowsAccountTypeDefault;
        /// <summary>
        /// Once the user picks a Windows account type, resolved defaults no longer overwrite it for
        /// this session.
        /// </summary>
        private bool _windowsAccountTypeChosenByUser;
        /// <summary>
        /// Button caption set by each Initialize method and exposed through PrimaryActionLabel.
        /// </summary>
        private string _submitActionCaption = string.Empty;

        /// <summary>
        /// Each [ObservableProperty] field generates a public property plus the partial
        /// On...Changed hooks implemented at the end of the class.
        /// </summary>
        [ObservableProperty]
        private string dialogTitle = string.Empty;
        [ObservableProperty]
        private string closeButtonText = string.Empty;
        [ObservableProperty]
        private string accountName = string.Empty;
        [ObservableProperty]
        private string login = string.Empty;

        /// <summary>
        /// In Edit mode an empty Password means the stored password is kept: IsPasswordChanged and
        /// ShouldIncludePasswordOnSave test only for non-empty text.
        /// </summary>
        [ObservableProperty]
        private string password = string.Empty;
        [ObservableProperty]
        private string confirmPassword = string.Empty;
        /// <summary>
        /// Kept as typed Base32 text and decoded to bytes only when the save request is built.
        /// </summary>
        [ObservableProperty]
        private string otpSecret = string.Empty;
        [ObservableProperty]
        private string? errorAccountName;

        [ObservableProperty]
        private string? errorAccountLogin;
        [ObservableProperty]
        private string? errorPassword;
        [ObservableProperty]
        private string? errorConfirmPassword;
        [ObservableProperty]
        private string? errorOtpSecret;
        [ObservableProperty]
        private string? errorBindings;
        /// <summary>
        /// When false, the login field is not required by either AreRequiredFieldsFilled or
        /// ValidateForSubmit.
        /// </summary>
        [ObservableProperty]
        private bool canEdit = true;
        [ObservableProperty]
        private bool canChangeLogonPassword;
        [ObservableProperty]
        private bool changeLogonPassword;
        [ObservableProperty]
        private bool isUnlockAccount;
        [ObservableProperty]
        private PasswordAccountKind selectedAccountKind = PasswordAccountKind.WebAndApp;
        [ObservableProperty]
        private LoginType windowsAccountType;
        [ObservableProperty]
        private bool isEditingOtp;
        [ObservableProperty]
        private OtpFlags otpSettings = new(false, HashAlgoritmCode.Sha1);
        /// <summary>
        /// Assigning a non-null value adds it as a binding at once through
        /// OnSelectedWebsiteToAddChanged; the selection is then reset to null.
        /// </summary>
        [ObservableProperty]
        private AppInfo? selectedWebsiteToAdd;
        [ObservableProperty]
        private AppInfo? selectedAppToAdd;
        [ObservableProperty]
        private string avatarGradientKey = "PasswordManagerAvatarGradientA";

        /// <summary>
        /// Set only by the two Initialize methods; Edit mode turns off the kind selector and the
        /// Windows-user defaults.
        /// </summary>
        public PasswordAccountDialogMode Mode { get; private set; }

        /// <summary>
        /// Row PropertyChanged handlers are attached and detached in OnBindingsCollectionChanged as
        /// rows are added and removed.
        /// </summary>
        public ObservableCollection<PasswordAccountBindingRowViewModel> Bindings { get; } = [];
        public ObservableCollection<string> AllowedWorkstations { get; } = [];

        /// <summary>
        /// Rebuilt from _loginSuggestionSource by RefreshLoginSuggestionsFilter on every Login
        /// change.
        /// </summary>
        public ObservableCollection<string> LoginSuggestions { get; } = [];

        /// <summary>
        /// Besides real suggestions this list can hold the loading sentinel during a refresh and
        /// ends with the custom-URL sentinel after one.
        /// </summary>
        public ObservableCollection<AppInfo> SuggestedWebsites { get; } = [];

        public ObservableCollection<AppInfo> SuggestedApps { get; } = [];

        /// <summary>
        /// Fixed at construction with four options, one for each LoginType the dialog offers.
        /// </summary>
        public IReadOnlyList<WindowsAccountTypeOption> AvailableWindowsAccountTypes { get; }

        /// <summary>
        /// Raised with the row whose text box the view should focus, after a custom-URL row is
        /// added or a row enters edit mode.
        /// </summary>
        public event EventHandler<PasswordAccountBindingRowViewModel>? BindingRowFocusRequested;

        public WindowsAccountTypeOption? SelectedWindowsAccountTypeOption
        {
            // Returns null when WindowsAccountType matches none of the four options.
            get => AvailableWindowsAccountTypes.FirstOrDefault(option => option.Type == WindowsAccountType);
            set
            {
                // Null assignments are ignored, so clearing the combo box selection never resets
                // the stored account type.
                if (value is not null)
                    WindowsAccountType = value.Type;
            }
        }

        /// <summary>
        /// Workstations are shown only for non-unlock accounts that have at least one entry.
        /// </summary>
        public bool ShowAllowedWorkstations => AllowedWorkstations.Count > 0 && !IsUnlockAccount;

        public bool ShowChangeLogonPassword => CanChangeLogonPassword;

        public bool ShowKindSelector => Mode == PasswordAccountDialogMode.Create;

        public string AccountKindCaption =>
            IsUnlockAccount ? "HwVaultPasswordManager_Dialog_Kind_PcUnlock".Localize() : "HwVaultPasswordManager_Dialog_Kind_WebAndApp".Localize();

        public bool ShowWindowsAccountType => IsUnlockAccount;

        public bool ShowOtpSummary => CanEdit && !IsEditingOtp;

        /// <summary>
        /// Empty for web and app accounts; for unlock accounts the prefix depends on the chosen
        /// type and the machine name.
        /// </summary>
        public string LoginPrefixHint =>
            IsUnlockAccount
                ? UnlockAccountLogin.PrefixFor(WindowsAccountType, _windowsEnvironment.MachineName)
                : string.Empty;

        public string EffectiveLogin => Login.Trim();

        /// <summary>
        /// Any binding row with an invalid address counts as an error even when ErrorBindings is
        /// null.
        /// </summary>
        public bool HasError =>
            ErrorAccountName is not null
            || ErrorAccountLogin is not null
            || ErrorPassword is not null
            || ErrorConfirmPassword is not null
            || ErrorOtpSecret is not null
            || ErrorBindings is not null
            || Bindings.Any(b => b.IsInvalidAddress);

        /// <summary>
        /// Warns when an unlock account is edited, a new password was typed, and the Windows logon
        /// password cannot be changed along with it.
        /// </summary>
        public bool ShowUnlockPasswordWarning =>
            Mode == PasswordAccountDialogMode.Edit && IsUnlockAccount && IsPasswordChanged && !CanChangeLogonPassword;

        /// <summary>
        /// Builds a new snapshot on every read, so the cost grows with the number of binding rows.
        /// </summary>
        public bool HasChanges => !MatchesSnapshot();

        public bool IsPasswordChanged => !string.IsNullOrEmpty(Password);

        public string PrimaryActionLabel => _submitActionCaption;

        /// <summary>
        /// The primary button needs all three: a difference from the snapshot, filled required
        /// fields and no errors. A create dialog seeded from the foreground therefore stays
        /// disabled until the user changes something.
        /// </summary>
        public bool IsPrimaryActionEnabled => HasChanges && AreRequiredFieldsFilled && !HasError;

        /// <summary>
        /// Mirrors the required-field rules in ValidateForSubmit. A password is needed in Create
        /// mode, or in Edit mode when ChangeLogonPassword is on, and at least one row is needed
        /// unless it is an unlock account. Bindings.Count counts any row, including a blank one
        /// still in edit mode.
        /// </summary>
        private bool AreRequiredFieldsFilled =>
            !string.IsNullOrWhiteSpace(AccountName)
            && (!CanEdit || !string.IsNullOrWhiteSpace(Login))
            && ((Mode != PasswordAccountDialogMode.Create && !ChangeLogonPassword)
                || !string.IsNullOrWhiteSpace(Password))
            && (IsUnlockAccount || Bindings.Count > 0);

        /// <summary>
        /// Non-URL rows are joined in their stored form (PersistedText); UrlsPersisted does the
        /// same for URL rows.
        /// </summary>
        public string AppsPersisted =>
            AccountUtility.JoinAppsOrUrls(
                Bindings.Where(b => !b.IsUrl).Select(b => b.PersistedText));

        public string UrlsPersisted =>
            AccountUtility.JoinAppsOrUrls(
                Bindings.Where(b => b.IsUrl).Select(b => b.PersistedText));

        /// <summary>
        /// Every dependency except windowsEnvironment is null-checked; a missing environment falls
        /// back to a new WindowsEnvironment.
        /// </summary>
        public PasswordAccountDialogViewModel(
            IPasswordSuggestionGenerator passwordSuggestionGenerator,
            IOtpQrScanService otpQrScanService,
            INotificationsService appNotificationService,
            IOpenWindowBindingSuggestionRefresher bindingSuggestionRefresher,
            IWorkstationHelper workstationHelper,
            ILogger<PasswordAccountDialogViewModel> logger,
            IWindowsEnvironment? windowsEnvironment = null)
        {
            _passwordSuggestionGenerator = passwordSuggestionGenerator ?? throw new ArgumentNullException(nameof(passwordSuggestionGenerator));
            _otpQrScanService = otpQrScanService ?? throw new ArgumentNullException(nameof(otpQrScanService));
            _appNotificationService = appNotificationService ?? throw new ArgumentNullException(nameof(appNotificationService));
            _bindingSuggestionRefresher = bindingSuggestionRefresher ?? throw new ArgumentNullException(nameof(bindingSuggestionRefresher));
            _workstationHelper = workstationHelper ?? throw new ArgumentNullException(nameof(workstationHelper));
            _windowsEnvironment = windowsEnvironment ?? new WindowsEnvironment();
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // Captured from the constructing thread, so marshalling to the UI only works when this
            // object is built on a thread that has a dispatcher queue.
            _dispatcherQueue = TryGetDispatcherQueueForCurrentThread();
            string loadingDescription = "HwVaultPasswordManager_Dialog_Suggestions_Loading".Localize();
            // The two loading sentinels share a description but are separate instances, so each
            // list removes only its own sentinel by reference.
            _loadingWebsiteSentinel = new AppInfo { Domain = string.Empty, Description = loadingDescription };
            _loadingAppSentinel = new AppInfo { Domain = string.Empty, Description = loadingDescription };
            // Always-present "Custom..." sentinel at the end of the URL
            // ComboBox's list. Picking it appends a binding row in edit mode
            // and focuses its text box, so the user can type a host that is
            // not in the suggestion list.
            string customWebsiteDescription = "HwVaultPasswordManager_Dialog_Suggestions_CustomUrl".Localize();
            _customWebsiteSentinel = new AppInfo { Domain = string.Empty, Description = customWebsiteDescription };

            AvailableWindowsAccountTypes =
            [
                new WindowsAccountTypeOption(LoginType.Local, "HwVaultPasswordManager_Dialog_WindowsAccountType_Local".Localize()),
                new WindowsAccountTypeOption(LoginType.Microsoft, "HwVaultPasswordManager_Dialog_WindowsAccountType_Microsoft".Localize()),
                new WindowsAccountTypeOption(LoginType.EntraId, "HwVaultPasswordManager_Dialog_WindowsAccountType_EntraId".Localize()),
                new WindowsAccountTypeOption(LoginType.ActiveDirectory, "HwVaultPasswordManager_Dialog_WindowsAccountType_ActiveDirectory".Localize())
            ];

            // The Bindings handler also maintains the per-row PropertyChanged subscriptions; the
            // other collections only re-raise the derived properties.
            Bindings.CollectionChanged += OnBindingsCollectionChanged;
            AllowedWorkstations.CollectionChanged += (_, _) => RefreshPresentationState();
            LoginSuggestions.CollectionChanged += (_, _) => RefreshPresentationState();
            SuggestedWebsites.CollectionChanged += (_, _) => RefreshPresentationState();
            SuggestedApps.CollectionChanged += (_, _) => RefreshPresentationState();
        }

        /// <summary>
        /// Order matters here. The reset clears the login source before HydrateLoginSuggestions
        /// refills it, foreground seeding happens before the snapshot so seeded values count as
        /// unchanged, and the background refreshes start only after the baseline exists.
        /// </summary>
        public void InitializeForCreate(
            string gradientKey,
            IEnumerable<string>? loginSuggestions = null,
            bool loadSuggestions = true,
            bool resolveWindowsUser = true,
            AppInfo? foreground = null)
        {
            Mode = PasswordAccountDialogMode.Create;
            DialogTitle = "HwVaultPasswordManager_Dialog_AddAccount_Title".Localize();
            _submitActionCaption = "HwVaultPasswordManager_Dialog_Button_Add".Localize();
            CloseButtonText = "Button_Cancel".Localize();

            ResetFieldsForNewSession();
            AvatarGradientKey = gradientKey;
            _editingStorageId = null;
            HydrateLoginSuggestions(loginSuggestions);

            // Foreground-aware defaults: when the dialog was opened for a known
            // foreground window or browser tab, pre-fill the account name and
            // seed the bindings from it.
            if (foreground is not null)
                SeedBindingFromForeground(foreground);

            CaptureSnapshotAndRefresh();
            if (loadSuggestions)
                RequestSuggestionsRefresh();
            // The resolved user is only stored at this point; ApplyWindowsUserDefaults applies it
            // once the PcUnlock kind is selected, because IsUnlockAccount is false after the
            // reset.
            if (resolveWindowsUser)
                RequestWindowsUserRefresh();
        }

        public void InitializeForEdit(
            PasswordAccountItemViewModel account,
            IEnumerable<string>? loginSuggestions = null,
            bool loadSuggestions = true)
        {
            // Mode is set first so the hooks fired by the assignments below see Edit mode;
            // OnSelectedAccountKindChanged's call to ApplyWindowsUserDefaults then returns without
            // applying Windows-user defaults.
            Mode = PasswordAccountDialogMode.Edit;
            DialogTitle = "HwVaultPasswordManager_Dialog_EditAccount_Title".Localize();
            _submitActionCaption = "HwVaultPasswordManager_Dialog_Button_Save".Localize();
            CloseButtonText = "Button_Cancel".Localize();

            ResetFieldsForNewSession();
            HydrateLoginSuggestions(loginSuggestions);

            AccountName = account.Name;
            AvatarGradientKey = account.AvatarGradientKey;
            _editingStorageId = account.StorageId;
            IsUnlockAccount = account.IsUnlockAccount;
            // The reset left the kind at WebAndApp, so this assignment fires
            // OnSelectedAccountKindChanged only for unlock accounts.
            SelectedAccountKind = account.IsUnlockAccount ? PasswordAccountKind.PcUnlock : PasswordAccountKind.WebAndApp;
            // Goes through the default setter so the stored type is not recorded as a user choice.
            SetWindowsAccountTypeFromDefault(account.LoginType);
            // Login is set after the account type because OnLoginChanged recomputes
            // CanChangeLogonPassword from both.
            Login = account.Username;
            RecomputeCanChangeLogonPassword();

            HydrateBindingsFromAccount(account);

            // The snapshot is taken after hydration, so the loaded account is the baseline and an
            // empty Password means unchanged.
            CaptureSnapshotAndRefresh();
            if (loadSuggestions)
                RequestSuggestionsRefresh();
        }

        /// <summary>
        /// Skips blank entries, keeps the first of any exact (case-sensitive) duplicates and sorts
        /// ordinally; for example ["b", "a", " ", "a"] becomes ["a", "b"].
        /// </summary>
        private void HydrateLoginSuggestions(IEnumerable<string>? loginSuggestions)
        {
            _loginSuggestionSource.Clear();
            if (loginSuggestions is not null)
            {
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var raw in loginSuggestions)
                {
                    if (string.IsNullOrWhiteSpace(raw))
                        continue;
                    if (seen.Add(raw))
                        _loginSuggestionSource.Add(raw);
                }

                _loginSuggestionSource.Sort(StringComparer.Ordinal);
            }

            RefreshLoginSuggestionsFilter();
        }

        /// <summary>
        /// Case-sensitive substring match: with Login "ad", both "admin" and "road" stay but
        /// "Admin" is dropped; an empty Login shows every candidate.
        /// </summary>
        private void RefreshLoginSuggestionsFilter()
        {
            var current = Login ?? string.Empty;
            LoginSuggestions.Clear();
            foreach (var candidate in _loginSuggestionSource)
            {
                if (string.IsNullOrEmpty(current) || candidate.Contains(current, StringComparison.Ordinal))
                    LoginSuggestions.Add(candidate);
            }
        }

        /// <summary>
        /// App rows are added before URL rows, so that is their order in the dialog regardless of
        /// how they were stored.
        /// </summary>
        private void HydrateBindingsFromAccount(PasswordAccountItemViewModel account)
        {
            foreach (var token in AccountUtility.Split(account.Apps))
                Bindings.Add(CreateBindingRowFromPersisted(token, isUrl: false));
            foreach (var token in AccountUtility.Split(account.Urls))
                Bindings.Add(CreateBindingRowFromPersisted(token, isUrl: true));
        }

        /// <summary>
        /// Foreground-aware defaults for the create dialog. When the foreground
        /// carries a usable URL, the normalized URL becomes the account name and
        /// a URL binding row, plus a second row for its registrable domain when
        /// that differs. Otherwise the window title (or, failing that, the
        /// process name) becomes the account name and an app binding row.
        /// With neither, the account name is left blank.
        /// </summary>
        private void SeedBindingFromForeground(AppInfo foreground)
        {
            string normalizedUrl = UrlNormalizer.NormalizeUrl(foreground.Domain);
            if (!string.IsNullOrEmpty(normalizedUrl))
            {
                AccountName = normalizedUrl;
                Bindings.Add(new PasswordAccountBindingRowViewModel(
                    displayText: normalizedUrl, isUrl: true, showEmailPrefix: false, showUsernamePrefix: false));

                // Secondary row: the registrable (root) domain when it differs
                // from the normalized URL.
                string registrableDomain = URLHelper.GetRegistrableDomain(normalizedUrl);
                if (!string.IsNullOrWhiteSpace(registrableDomain)
                    && !string.Equals(registrableDomain, normalizedUrl, StringComparison.OrdinalIgnoreCase))
                {
                    Bindings.Add(new PasswordAccountBindingRowViewModel(
                        displayText: registrableDomain, isUrl: true, showEmailPrefix: false, showUsernamePrefix: false));
                }

                // The URL branch ends here, so a browser foreground never also adds an app row.
                return;
            }

            // Non-browser foreground: prefer Description over ProcessName.
            string? appTitle = foreground.Description?.Trim();
            if (string.IsNullOrEmpty(appTitle))
                appTitle = foreground.ProcessName?.Trim();
            if (string.IsNullOrEmpty(appTitle))
            {
                AccountName = string.Empty;
                return;
            }

            AccountName = appTitle;
            Bindings.Add(new PasswordAccountBindingRowViewModel(
                displayText: appTitle, isUrl: false, showEmailPrefix: false, showUsernamePrefix: false));
        }

        private static PasswordAccountBindingRowViewModel CreateBindingRowFromPersisted(string entry, bool isUrl)
        {
            // A leading "@" or "#" marks an email or username prefix; it is
            // stripped from the row text and kept as a flag on the row.
            bool showEmailPrefix = entry.StartsWith("@", StringComparison.Ordinal);
            bool showUsernamePrefix = entry.StartsWith("#", StringComparison.Ordinal) && !showEmailPrefix;
            string text = (showEmailPrefix || showUsernamePrefix)
                ? (entry.Length > 1 ? entry[1..] : string.Empty)
                : entry;
            return new PasswordAccountBindingRowViewModel(text, isUrl, showEmailPrefix, showUsernamePrefix);
        }

        public void OnMainWindowActivated()
        {
            // Each activation of the main window re-fetches suggestions, so windows opened
            // meanwhile can appear.
            RequestSuggestionsRefresh();
        }

        public void RequestSuggestionsRefresh()
        {
            // The task is discarded; the wrapper below logs failures, since nothing awaits it.
            _ = RefreshSuggestionsFireAndForgetAsync();
        }

        private async Task RefreshSuggestionsFireAndForgetAsync()
        {
            try
            {
                await RefreshSuggestionsAsync();
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates into the discarded task instead of being logged as a
                // failure; every other exception is logged and swallowed.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Password account dialog suggestion refresh failed.");
            }
        }

        /// <summary>
        /// First replaces both lists with loading sentinels and builds the exclusion lists from the
        /// current bindings. It then awaits the refresher, and finally removes the sentinels,
        /// merges any new items, and places the custom-URL sentinel last. The lock is held across
        /// the await, so a second caller waits for the whole cycle.
        /// </summary>
        public async Task RefreshSuggestionsAsync()
        {
            await _dialogSuggestionRefreshLock.WaitAsync();
            try
            {
                // Assigned inside the first PostUi closure, which reads Bindings on the dispatcher
                // thread.
                List<AppInfo> excludeApps = [];
                List<AppInfo> excludeUrls = [];

                // Clear both lists and show a single "loading" entry in each
                // while the suggestions are being fetched.
                PostUi(() =>
                {
                    SuggestedWebsites.Clear();
                    SuggestedApps.Clear();
                    // Clearing the selections first keeps a picker from pointing at an item that
                    // is about to leave the list; the change hooks ignore null.
                    SelectedWebsiteToAdd = null;
                    SelectedAppToAdd = null;
                    SuggestedWebsites.Add(_loadingWebsiteSentinel);
                    SuggestedApps.Add(_loadingAppSentinel);
                    excludeApps = BuildExcludeAppInfos(false);
                    excludeUrls = BuildExcludeAppInfos(true);
                });

                // ConfigureAwait(true) resumes on the captured context before the results are
                // posted to the UI.
                BindingSuggestionRefreshOutcome outcome = await _bindingSuggestionRefresher
                    .TryRefreshAsync(excludeApps, excludeUrls)
                    .ConfigureAwait(true);

                PostUi(() =>
                {
                    RemoveSentinel(SuggestedWebsites, _loadingWebsiteSentinel);
                    RemoveSentinel(SuggestedApps, _loadingAppSentinel);
                    if (outcome.Succeeded)
                    {
                        MergeDistinct(SuggestedApps, outcome.NewApps);
                        MergeDistinct(SuggestedWebsites, outcome.NewUrls);
                    }
                    else if (!outcome.SkippedDueToConcurrentRefresh)
                    {
                        _logger.LogWarning("Binding suggestion refresh finished without success.");
                    }
                    // Runs on success and on failure, so after any refresh the URL list ends with
                    // the custom entry.
                    EnsureCustomWebsiteSentinelLast();
                    RefreshPresentationState();
                });
            }
            finally
            {
                // Released in finally so a failed refresh does not block later ones.
                _dialogSuggestionRefreshLock.Release();
            }
        }

        /// <summary>
        /// Marshals <paramref name="action"/> onto the dialog's UI dispatcher
        /// when the caller is on another thread, falling back to a direct
        /// invocation if the dispatcher is unavailable or refuses the work.
        /// The
        /// <see cref="System.Collections.ObjectModel.ObservableCollection{T}"/>
        /// bound to the ComboBox does not raise change notifications safely
        /// from a non-UI thread, hence the marshalling.
        /// </summary>
        private void PostUi(Action action)
        {
            // No dispatcher, or already on its thread: run inline.
            if (_dispatcherQueue is null || _dispatcherQueue.HasThreadAccess)
            {
                action();
                return;
            }

            // When the queue refuses the work, for example because it is shutting down, the action
            // runs on the calling thread.
            if (!_dispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal,
                    new DispatcherQueueHandler(() => action())))
            {
                action();
            }
        }

        /// <summary>
        /// Returns the dispatcher queue of the current thread, or <c>null</c>
        /// when it cannot be obtained.
        /// </summary>
        private static DispatcherQueue? TryGetDispatcherQueueForCurrentThread()
        {
            // Off Windows there is no WinRT, so no thread has a dispatcher queue.
            if (!OperatingSystem.IsWindows())
                return null;

            try
            {
                // Returns null on a thread without a dispatcher queue; a COM failure is turned
                // into null as well.
                return DispatcherQueue.GetForCurrentThread();
            }
            catch (COMException)
            {
                return null;
            }
        }

        private static void RemoveSentinel(ObservableCollection<AppInfo> items, AppInfo sentinel)
        {
            // Walks backwards so RemoveAt does not shift unvisited items; every occurrence of the
            // sentinel is removed.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                if (ReferenceEquals(items[i], sentinel))
                    items.RemoveAt(i);
            }
        }

        /// <summary>
        /// Each added candidate is checked by the ones after it, so duplicates within the incoming
        /// set are dropped too.
        /// </summary>
        private void MergeDistinct(ObservableCollection<AppInfo> target, IEnumerable<AppInfo> incoming)
        {
            foreach (var candidate in incoming)
            {
                if (CollectionContainsEquivalent(target, candidate))
                    continue;
                target.Add(candidate);
            }
        }

        /// <summary>
        /// Linear scan using the shared comparer; reference identity is not required.
        /// </summary>
        private bool CollectionContainsEquivalent(ObservableCollection<AppInfo> items, AppInfo candidate)
        {
            foreach (var existing in items)
            {
                if (_appInfoComparer.Equals(existing, candidate))
                    return true;
            }
            return false;
        }

        private void EnsureCustomWebsiteSentinelLast()
        {
            // The "Custom..." sentinel always sits at the very end of the URL
            // ComboBox's list, so it is removed and re-added after each merge.
            RemoveSentinel(SuggestedWebsites, _customWebsiteSentinel);
            SuggestedWebsites.Add(_customWebsiteSentinel);
        }

        /// <summary>
        /// Builds the items the refresher should leave out of its results. URL rows are sent by
        /// DisplayText as Domain and app rows by PersistedText as Description; rows with blank
        /// text, such as a custom row still being typed, are skipped.
        /// </summary>
        private List<AppInfo> BuildExcludeAppInfos(bool forUrls)
        {
            var excludeItems = new List<AppInfo>();
            foreach (var binding in Bindings)
            {
                if (string.IsNullOrWhiteSpace(binding.DisplayText))
                    continue;
                if (forUrls)
                {
                    if (binding.IsUrl)
                        excludeItems.Add(new AppInfo { Domain = binding.DisplayText });
                }
                else
                {
                    if (!binding.IsUrl)
                        excludeItems.Add(new AppInfo { Description = binding.PersistedText});
                }
            }

            return excludeItems;
        }

        /// <summary>
        /// Each property assignment below also fires its change hook, so errors, the login filter
        /// and CanChangeLogonPassword are recomputed along the way.
        /// </summary>
        private void ResetFieldsForNewSession()
        {
            // Needed before Bindings.Clear: Clear raises a Reset event with no OldItems, so
            // OnBindingsCollectionChanged cannot detach the row handlers itself.
            UnsubscribeAllBindingRows();
            AccountName = string.Empty;
            Login = string.Empty;
            Password = string.Empty;
            ConfirmPassword = string.Empty;
            OtpSecret = string.Empty;
            ClearAllErrors();
            CanEdit = true;
            CanChangeLogonPassword = false;
            ChangeLogonPassword = false;
            // IsUnlockAccount is cleared before the kind is reset; if the kind was PcUnlock,
            // OnSelectedAccountKindChanged then re-derives the same value.
            IsUnlockAccount = false;
            SelectedAccountKind = PasswordAccountKind.WebAndApp;
            SetWindowsAccountTypeFromDefault(default);
            // Cleared after the default is applied, so the default assignment cannot leave it
            // true.
            _windowsAccountTypeChosenByUser = false;
            IsEditingOtp = false;
            OtpSettings = new OtpFlags(false, HashAlgoritmCode.Sha1);
            _editingStorageId = null;
            Bindings.Clear();
            AllowedWorkstations.Clear();
            _loginSuggestionSource.Clear();
            LoginSuggestions.Clear();
            SuggestedWebsites.Clear();
            SuggestedApps.Clear();
            SelectedWebsiteToAdd = null;
            SelectedAppToAdd = null;
            OnPropertyChanged(nameof(ShowAllowedWorkstations));
        }

        public bool ValidateForSubmit()
        {
            // Commit any in-progress inline edits before validating.
            foreach (var editing in Bindings.Where(b => b.IsEditing).ToList())
                CommitBindingRow(editing);

            // Errors are cleared and then rebuilt, so only the rules that fail in this pass show a
            // message.
            ClearAllErrors();

            if (string.IsNullOrWhiteSpace(AccountName))
                ErrorAccountName = "HwVaultPasswordManager_Validation_AccountNameRequired".Localize();

            if (CanEdit && string.IsNullOrWhiteSpace(Login))
                ErrorAccountLogin = "HwVaultPasswordManager_Validation_UsernameRequired".Localize();

            // A password is required when creating, or when editing with ChangeLogonPassword on;
            // otherwise an empty password keeps the stored one.
            if (Mode == PasswordAccountDialogMode.Create || ChangeLogonPassword)
            {
                if (string.IsNullOrWhiteSpace(Password))
                    ErrorPassword = "HwVaultPasswordManager_Validation_PasswordRequired".Localize();
            }

            // The confirmation is compared only when the Windows logon password is being changed,
            // and the comparison is case-sensitive.
            if (ChangeLogonPassword && !string.Equals(Password, ConfirmPassword, StringComparison.Ordinal))
                ErrorConfirmPassword = "HwVaultPasswordManager_Validation_PasswordMismatch".Localize();

            ErrorOtpSecret = ResolveOtpSecretError();

            ErrorBindings = ResolveBindingsError();

            RefreshPresentationState();
            // HasError also counts rows with invalid addresses, so those block the save even
            // without a message here.
            return !HasError;
        }

        /// <summary>
        /// Unlock accounts need no bindings. A row with an invalid address suppresses the required
        /// message, since that row already makes HasError true.
        /// </summary>
        private string? ResolveBindingsError()
        {
            if (IsUnlockAccount)
                return null;
            if (Bindings.Any(b => b.IsInvalidAddress) || Bindings.Any(CountsTowardsBindingRequirement))
                return null;
            return "HwVaultPasswordManager_Validation_BindingsRequired".Localize();
        }

        /// <summary>
        /// A row still in edit mode counts once it has typed text, even before that text is
        /// committed.
        /// </summary>
        private static bool CountsTowardsBindingRequirement(PasswordAccountBindingRowViewModel row) =>
            !string.IsNullOrWhiteSpace(row.DisplayText)
            || (row.IsEditing && !string.IsNullOrWhiteSpace(row.EditText));

        /// <summary>
        /// Re-evaluated only while a message is showing, so the required error does not appear as
        /// the user empties the list; it appears only at submit.
        /// </summary>
        private void ReevaluateBindingsError()
        {
            if (ErrorBindings is not null)
                ErrorBindings = ResolveBindingsError();
        }

        /// <summary>
        /// The name is trimmed and Login comes from EffectiveLogin. The password bytes are added
        /// only in Create mode or when a new one was typed, and the OTP fields are applied last.
        /// TimestampUnixSeconds and AllowedWorkstations are not set here; the copy helpers only
        /// carry over what the request already holds.
        /// </summary>
        public SaveAccountRequest BuildSaveAccountRequest()
        {
            var request = new SaveAccountRequest
            {
                StorageId = Mode == PasswordAccountDialogMode.Edit ? _editingStorageId : null,
                Name = AccountName.Trim(),
                Login = EffectiveLogin,
                Apps = AppsPersisted,
                Urls = UrlsPersisted,
                LoginType = BuildLoginTypeForSave()
            };

            if (ShouldIncludePasswordOnSave())
                request = WithPassword(request, System.Text.Encoding.UTF8.GetBytes(Password));

            return ApplyOtpMutationToRequest(request);
        }

        private LoginType? BuildLoginTypeForSave()
        {
            // Create mode always stores a login type: the chosen Windows account
            // type for unlock accounts, the default value otherwise.
            if (Mode == PasswordAccountDialogMode.Create)
                return IsUnlockAccount ? WindowsAccountType : default(LoginType);

            // Null is returned for web and app accounts, and when the type equals the snapshot's.
            // For example, an unlock account loaded as Local and switched to ActiveDirectory
            // returns ActiveDirectory, but switched back to Local it returns null.
            if (!IsUnlockAccount || WindowsAccountType == _snapshot.WindowsAccountType)
                return null;

            // Edit mode: only a changed account type is persisted.
            return WindowsAccountType;
        }

        /// <summary>
        /// None falls through to Local together with any other unlisted value.
        /// </summary>
        private static LoginType ToLoginType(UnlockAccountType type) => type switch
        {
            UnlockAccountType.Domain => LoginType.ActiveDirectory,
            UnlockAccountType.AzureAD => LoginType.EntraId,
            UnlockAccountType.Microsoft => LoginType.Microsoft,
            _ => LoginType.Local,
        };

        /// <summary>
        /// Builds a new request with every other property copied and Password replaced.
        /// </summary>
        private static SaveAccountRequest WithPassword(SaveAccountRequest request, byte[] password) =>
            new()
            {
                StorageId = request.StorageId,
                Name = request.Name,
                Login = request.Login,
                Apps = request.Apps,
                Urls = request.Urls,
                LoginType = request.LoginType,
                TimestampUnixSeconds = request.TimestampUnixSeconds,
                AllowedWorkstations = request.AllowedWorkstations,
                Password = password,
                OtpSecret = request.OtpSecret,
                OtpFlags = request.OtpFlags
            };

        private SaveAccountRequest ApplyOtpMutationToRequest(SaveAccountRequest request)
        {
            // With no OTP text the request is returned as is, so its OTP fields stay unset.
            if (string.IsNullOrWhiteSpace(OtpSecret))
                return request;

            return new SaveAccountRequest
            {
                StorageId = request.StorageId,
                Name = request.Name,
                Login = request.Login,
                Apps = request.Apps,
                Urls = request.Urls,
                LoginType = request.LoginType,
                TimestampUnixSeconds = request.TimestampUnixSeconds,
                AllowedWorkstations = request.AllowedWorkstations,
                Password = request.Password,
                OtpSecret = OtpSecretBase32.Decode(OtpSecret),
                OtpFlags = OtpSettings
            };
        }

        private bool ShouldIncludePasswordOnSave()
        {
            return Mode == PasswordAccountDialogMode.Create || IsPasswordChanged;
        }

        /// <summary>
        /// Wipes only the secret text fields and errors; bindings, the snapshot and the other
        /// fields stay until the next Initialize call.
        /// </summary>
        public void OnClose()
        {
            Password = string.Empty;
            ConfirmPassword = string.Empty;
            OtpSecret = string.Empty;
            ClearAllErrors();
            RefreshPresentationState();
        }

        public void RequestWindowsUserRefresh()
        {
            // Discarded like the suggestion refresh; the wrapper logs any failure other than
            // cancellation.
            _ = ResolveCurrentWindowsUserFireAndForgetAsync();
        }

        private async Task ResolveCurrentWindowsUserFireAndForgetAsync()
        {
            try
            {
                await ResolveCurrentWindowsUserAsync();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Resolving the current Windows user for the unlock account defaults failed.");
            }
        }

        /// <summary>
        /// Reads the current Windows user's account type and login on a worker
        /// thread and applies them as defaults on the UI thread. The login is
        /// only filled when the user has not typed one.
        /// </summary>
        public async Task ResolveCurrentWindowsUserAsync()
        {
            (UnlockAccountType Type, string Login) resolved = await Task.Run(ReadCurrentWindowsUser)
                .ConfigureAwait(true);

            PostUi(() =>
            {
                _resolvedWindowsAccountType = resolved.Type;
                _resolvedWindowsLogin = resolved.Login;
                _windowsUserResolved = true;
                ApplyWindowsUserDefaults();
            });
        }

        private (UnlockAccountType Type, string Login) ReadCurrentWindowsUser()
        {
            // None is reported as Local with an empty login, so the login field is not prefilled.
            UnlockAccountType accountType = _workstationHelper.GetCurrentUserAccountType();
            if (accountType == UnlockAccountType.None)
                return (UnlockAccountType.Local, string.Empty);

            // Domain and work accounts use the user principal name, falling back
            // to the plain user name when it is not available.
            bool usesPrincipalName = accountType == UnlockAccountType.Domain
                                || accountType == UnlockAccountType.AzureAD;
            // Domain and AzureAD try the user principal name first; every other type goes straight
            // to the plain user name. A null name ends as an empty string.
            string login = usesPrincipalName
                ? _workstationHelper.GetUserPrincipalName(_logger)
                : string.Empty;
            if (string.IsNullOrWhiteSpace(login))
                login = _workstationHelper.GetCurrentUserName();

            return (accountType, login?.Trim() ?? string.Empty);
        }

        private void ApplyWindowsUserDefaults()
        {
            // Called both when resolution finishes and when the kind changes, so the defaults
            // apply whichever happens last, and only in Create mode for unlock accounts.
            if (Mode != PasswordAccountDialogMode.Create || !IsUnlockAccount)
                return;
            // Before resolution has finished the type defaults to Local; a type the user picked is
            // never overwritten.
            if (!_windowsAccountTypeChosenByUser)
                SetWindowsAccountTypeFromDefault(
                    _windowsUserResolved ? ToLoginType(_resolvedWindowsAccountType) : LoginType.Local);
            // The resolved login fills the field only while it is empty, so typed text is kept.
            if (string.IsNullOrEmpty(Login) && _windowsUserResolved && !string.IsNullOrEmpty(_resolvedWindowsLogin))
                Login = _resolvedWindowsLogin;
        }

        private void SetWindowsAccountTypeFromDefault(LoginType type)
        {
            _applyingWindowsAccountTypeDefault = true;
            // try/finally keeps the flag from staying set if a change hook throws.
            try { WindowsAccountType = type; }
            finally { _applyingWindowsAccountTypeDefault = false; }
        }

        private void RecomputeCanChangeLogonPassword()
        {
            // Offer the Windows-password change only for an Active Directory
            // unlock account on a domain-joined machine whose login is the
            // current domain user.
            CanChangeLogonPassword = IsUnlockAccount
                                     && IsTypeEligibleForAdPasswordChange(WindowsAccountType)
                                     && _windowsEnvironment.MachineName != _windowsEnvironment.UserDomainName
                                     && IsDomainUserAccount(EffectiveLogin, _windowsEnvironment.UserDomainName, _windowsEnvironment.UserName);
            // Turning the option off fires OnChangeLogonPasswordChanged, which copies Password
            // into ConfirmPassword.
            if (!CanChangeLogonPassword)
                ChangeLogonPassword = false;
        }

        // Only an AD account is a {domain}\{user} one that can take a new logon password; Entra/MSA cloud accounts have no NetUser password.
        internal static bool IsTypeEligibleForAdPasswordChange(LoginType type) =>
            type == LoginType.ActiveDirectory;

        /// <summary>
        /// True when <paramref name="accountUsername"/> names the user
        /// <paramref name="userName"/> in the domain <paramref name="userDomainName"/>,
        /// written as "domain\user", "user@domain" (or a subdomain of it), or a
        /// bare user name.
        /// </summary>
        internal static bool IsDomainUserAccount(string? accountUsername, string? userDomainName, string? userName)
        {
            int backslash = accountUsername.IndexOf('\\');
            if (backslash >= 0)
            {
                return accountUsername.Substring(0, backslash).Equals(userDomainName, StringComparison.OrdinalIgnoreCase)
                    && accountUsername.Substring(backslash + 1).Equals(userName, StringComparison.OrdinalIgnoreCase);
            }
            int at = accountUsername.IndexOf('@');
            if (at >= 0)
            {
                string atDomain = accountUsername.Substring(at + 1);
                return accountUsername.Substring(0, at).Equals(userName, StringComparison.OrdinalIgnoreCase)
                    && (atDomain.Equals(userDomainName, StringComparison.OrdinalIgnoreCase)
                        || atDomain.StartsWith(userDomainName + ".", StringComparison.OrdinalIgnoreCase));
            }
            return accountUsername.Equals(userName, StringComparison.OrdinalIgnoreCase);
        }

        [RelayCommand]
        private void GeneratePassword()
        {
            // Asks for a 16-character suggestion and copies it into ConfirmPassword, so the
            // mismatch check passes.
            var generated = _passwordSuggestionGenerator.Generate(16);
            Password = generated;
            ConfirmPassword = generated;
            RefreshPresentationState();
        }

        [RelayCommand]
        private void AddSelectedWebsiteToBindings()
        {
            var selected = SelectedWebsiteToAdd;
            if (selected is null)
                return;

            try
            {
                if (ReferenceEquals(selected, _loadingWebsiteSentinel))
                    return;

                if (ReferenceEquals(selected, _customWebsiteSentinel))
                {
                    // Custom URL: append a fresh edit-mode row and ask the view
                    // to focus its TextBox so the user can type straight away.
                    var newRow = new PasswordAccountBindingRowViewModel(
                        string.Empty, isUrl: true, showEmailPrefix: false, showUsernamePrefix: false);
                    newRow.BeginEdit();
                    Bindings.Add(newRow);
                    RefreshPresentationState();
                    BindingRowFocusRequested?.Invoke(this, newRow);
                    return;
                }

                // Domain is preferred and Title is the fallback; entries with neither are ignored,
                // and so are URLs already bound (compared ignoring case).
                string? addition = selected.Domain?.Trim();
                if (string.IsNullOrEmpty(addition))
                    addition = selected.Title?.Trim();
                if (string.IsNullOrEmpty(addition))
                    return;
                if (BindingDisplayExists(addition, true))
                    return;

                Bindings.Add(new PasswordAccountBindingRowViewModel(addition, isUrl: true, showEmailPrefix: false, showUsernamePrefix: false));
                RefreshPresentationState();
            }
            finally
            {
                // Reset the picker selection on a later dispatcher tick so the
                // same entry can be picked again.
                ClearWebsitePickerSelection();
            }
        }

        [RelayCommand]
        private void AddSelectedAppToBindings()
        {
            var selected = SelectedAppToAdd;
            if (selected is null)
                return;

            try
            {
                if (ReferenceEquals(selected, _loadingAppSentinel))
                    return;

                string? addition = selected.Title?.Trim();
                if (string.IsNullOrEmpty(addition))
                    return;
                if (BindingDisplayExists(addition, false))
                    return;

                Bindings.Add(new PasswordAccountBindingRowViewModel(addition, isUrl: false, showEmailPrefix: false, showUsernamePrefix: false));
                RefreshPresentationState();
            }
            finally
            {
                // Runs on every path, including the early returns, so the picker never stays on an
                // entry.
                ClearAppPickerSelection();
            }
        }

        /// <summary>
        /// Posts the reset of the website picker selection onto the dialog's
        /// dispatcher; when the dispatcher is unavailable or refuses the work,
        /// the reset is applied directly.
        /// </summary>
        private void ClearWebsitePickerSelection()
        {
            ClearBindingPickerSelection(forWebsite: true);
        }

        private void ClearAppPickerSelection()
        {
            ClearBindingPickerSelection(forWebsite: false);
        }

        /// <summary>
        /// Posts the reset to the dispatcher when one exists; the null assignment is ignored by the
        /// selection hooks, so it never adds a binding.
        /// </summary>
        private void ClearBindingPickerSelection(bool forWebsite)
        {
            if (_dispatcherQueue is not null
                && _dispatcherQueue.TryEnqueue(
                       DispatcherQueuePriority.Normal,
                       new DispatcherQueueHandler(() =>
                       {
                           if (forWebsite)
                               SelectedWebsiteToAdd = null;
                           else
                               SelectedAppToAdd = null;
                       })))
            {
                return;
            }

            if (forWebsite)
                SelectedWebsiteToAdd = null;
            else
                SelectedAppToAdd = null;
        }

        /// <summary>
        /// Only rows of the same kind are compared, ignoring case: URL rows by DisplayText and app
        /// rows by PersistedText.
        /// </summary>
        private bool BindingDisplayExists(string candidate, bool isUrl)
        {
            foreach (var existing in Bindings)
            {
                if (existing.IsUrl != isUrl)
                    continue;
                if (isUrl)
                {
                    if (!string.Equals(existing.DisplayText, candidate, StringComparison.OrdinalIgnoreCase))
                        continue;
                    return true;
                }
                if (string.Equals(existing.PersistedText, candidate, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        [RelayCommand]
        private void RemoveBinding(PasswordAccountBindingRowViewModel row)
        {
            if (row is null)
                return;

            // Detached before removal even though OnBindingsCollectionChanged also detaches the
            // old item.
            UnsubscribeBindingRow(row);
            Bindings.Remove(row);
            RefreshPresentationState();
        }

        [RelayCommand]
        private void BeginEditBinding(PasswordAccountBindingRowViewModel row)
        {
            if (row is null)
                return;

            row.BeginEdit();
            RefreshPresentationState();
            BindingRowFocusRequested?.Invoke(this, row);
        }

        /// <summary>
        /// A row that is still blank after cancelling, such as an untouched custom-URL row, is
        /// removed.
        /// </summary>
        [RelayCommand]
        private void CancelEditBinding(PasswordAccountBindingRowViewModel row)
        {
            if (row is null)
                return;

            row.CancelEdit();
            TryRemoveBlankRow(row);
            RefreshPresentationState();
        }

        [RelayCommand]
        private void SaveEditBinding(PasswordAccountBindingRowViewModel row)
        {
            if (row is null)
                return;

            CommitBindingRow(row);
            RefreshPresentationState();
        }

        /// <summary>
        /// An invalid row is kept so its error stays visible. A blank row is removed, and a row
        /// duplicating another of the same kind is removed, which keeps the earlier row.
        /// </summary>
        private void CommitBindingRow(PasswordAccountBindingRowViewModel row)
        {
            row.SaveEdit();
            if (row.IsInvalidAddress)
                return;
            if (TryRemoveBlankRow(row))
                return;
            TryRemoveDuplicateRow(row);
        }

        private bool TryRemoveBlankRow(PasswordAccountBindingRowViewModel row)
        {
            if (!string.IsNullOrWhiteSpace(row.DisplayText))
                return false;
            UnsubscribeBindingRow(row);
            Bindings.Remove(row);
            return true;
        }

        private bool TryRemoveDuplicateRow(PasswordAccountBindingRowViewModel row)
        {
            var isDuplicate = false;
            foreach (var candidate in Bindings)
            {
                if (ReferenceEquals(candidate, row))
                    continue;
                if (candidate.IsUrl != row.IsUrl)
                    continue;
                // Duplicates are judged on the stored form, ignoring case, so "@Site" and "@site"
                // collide but "site" and "@site" do not.
                if (!string.Equals(candidate.PersistedText, row.PersistedText, StringComparison.OrdinalIgnoreCase))
                    continue;
                isDuplicate = true;
                break;
            }

            if (!isDuplicate)
                return false;
            UnsubscribeBindingRow(row);
            Bindings.Remove(row);
            return true;
        }

        [RelayCommand]
        private void StartOtpSetup()
        {
            IsEditingOtp = true;
            RefreshPresentationState();
        }

        [RelayCommand]
        private void CancelOtpEdit()
        {
            IsEditingOtp = false;
            // Clearing the text makes OnOtpSecretChanged resolve the error to null already; the
            // explicit reset below matches that.
            OtpSecret = string.Empty;
            ErrorOtpSecret = null;
            RefreshPresentationState();
        }

        [RelayCommand]
        private async Task ScanOtpQrAsync()
        {
            try
            {
                // CancellationToken.None means the scan cannot be cancelled from here.
                var result = await _otpQrScanService.TryScanFromScreenAsync(CancellationToken.None);
                // An empty result gets an informational notice, while an exception gets an error
                // notice and a log entry.
                if (result is null || string.IsNullOrWhiteSpace(result.Secret))
                {
                    _appNotificationService.Notify(
                        "HwVaultPasswordManager_OtpQrScanFailed_Message".Localize(),
                        "HwVaultPasswordManager_OtpQrScanFailed_Title".Localize(),
                        Common.Enums.NotificationsTypes.Informational);
                    return;
                }

                OtpSecret = result.Secret;
                // The scanned flags replace any hash and OTP settings chosen earlier.
                OtpSettings = result.OtpFlags;
                IsEditingOtp = true;
                ErrorOtpSecret = null;
                RefreshPresentationState();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "OTP QR scan failed.");
                _appNotificationService.Notify(
                    "HwVaultPasswordManager_OtpQrScanFailed_Message".Localize(),
                    "HwVaultPasswordManager_OtpQrScanFailed_Title".Localize(),
                    Common.Enums.NotificationsTypes.Error);
            }
        }

        private string? ResolveOtpSecretError()
        {
            // Blank text means no OTP and is valid; anything else must pass Base32 validation.
            if (string.IsNullOrWhiteSpace(OtpSecret) || OtpSecretBase32.TryValidate(OtpSecret))
                return null;
            return "HwVaultPasswordManager_Validation_OtpSecretInvalid".Localize();
        }

        private void ClearAllErrors()
        {
            ErrorAccountName = null;
            ErrorAccountLogin = null;
            ErrorPassword = null;
            ErrorConfirmPassword = null;
            ErrorOtpSecret = null;
            ErrorBindings = null;
        }

        private void CaptureSnapshotAndRefresh()
        {
            _snapshot = CaptureSnapshot();
            // Derived properties are re-raised right after the snapshot so HasChanges and the
            // button state reflect the new baseline.
            OnPropertyChanged(nameof(ShowAllowedWorkstations));
            RefreshPresentationState();
        }

        /// <summary>
        /// The Password and ConfirmPassword text are part of the snapshot, so typing in either
        /// counts as a change.
        /// </summary>
        private DialogSnapshot CaptureSnapshot() => new(
            AccountName,
            Login,
            Password,
            ConfirmPassword,
            OtpSecret,
            OtpSettings.ToByte(),
            ChangeLogonPassword,
            BuildBindingsKey(),
            string.Join('|', AllowedWorkstations),
            AppsPersisted,
            UrlsPersisted,
            IsUnlockAccount,
            WindowsAccountType);

        /// <summary>
        /// Record-struct equality compares every captured field by value.
        /// </summary>
        private bool MatchesSnapshot() => CaptureSnapshot().Equals(_snapshot);

        private readonly record struct DialogSnapshot(
            string AccountName,
            string Login,
            string Password,
            string ConfirmPassword,
            string OtpSecret,
            byte OtpSettingsByte,
            bool ChangeLogonPassword,
            string BindingsKey,
            string WorkstationsKey,
            string AppsPersistedKey,
            string UrlsPersistedKey,
            bool IsUnlockAccount,
            LoginType WindowsAccountType);

        /// <summary>
        /// Rows are separated by '¦' and fields within a row by '|'. A URL row "example.com" not
        /// being edited gives "example.com|True|False|False|False". Because IsEditing is included,
        /// entering edit mode alone counts as a change.
        /// </summary>
        private string BuildBindingsKey() =>
            string.Join('¦', Bindings.Select(b => $"{b.DisplayText}|{b.IsUrl}|{b.ShowEmailPrefix}|{b.ShowUsernamePrefix}|{b.IsEditing}"));

        /// <summary>
        /// Derived getters are re-read only when these notifications fire, so any new computed
        /// property the view binds to has to be added here.
        /// </summary>
        private void RefreshPresentationState()
        {
            OnPropertyChanged(nameof(ShowAllowedWorkstations));
            OnPropertyChanged(nameof(ShowChangeLogonPassword));
            OnPropertyChanged(nameof(ShowKindSelector));
            OnPropertyChanged(nameof(AccountKindCaption));
            OnPropertyChanged(nameof(ShowWindowsAccountType));
            OnPropertyChanged(nameof(ShowOtpSummary));
            OnPropertyChanged(nameof(SelectedWindowsAccountTypeOption));
            OnPropertyChanged(nameof(LoginPrefixHint));
            OnPropertyChanged(nameof(EffectiveLogin));
            OnPropertyChanged(nameof(HasChanges));
            OnPropertyChanged(nameof(HasError));
            OnPropertyChanged(nameof(PrimaryActionLabel));
            OnPropertyChanged(nameof(IsPrimaryActionEnabled));
            OnPropertyChanged(nameof(AppsPersisted));
            OnPropertyChanged(nameof(UrlsPersisted));
            OnPropertyChanged(nameof(ShowUnlockPasswordWarning));
        }

        private void OnBindingsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Bindings.Clear raises a Reset with neither OldItems nor NewItems, which is why
            // ResetFieldsForNewSession unsubscribes rows beforehand.
            if (e.OldItems is not null)
            {
                foreach (PasswordAccountBindingRowViewModel detached in e.OldItems)
                    detached.PropertyChanged -= OnBindingRowPropertyChanged;
            }

            if (e.NewItems is not null)
            {
                foreach (PasswordAccountBindingRowViewModel attached in e.NewItems)
                    attached.PropertyChanged += OnBindingRowPropertyChanged;
            }

            // Re-evaluate a shown required-bindings error on any add or removal.
            ReevaluateBindingsError();
            RefreshPresentationState();
        }

        private void OnBindingRowPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only changes to a row's text, edit state or validity affect the
            // bindings error and the Save-button gating.
            if (e.PropertyName is nameof(PasswordAccountBindingRowViewModel.DisplayText)
                or nameof(PasswordAccountBindingRowViewModel.IsEditing)
                or nameof(PasswordAccountBindingRowViewModel.EditText)
                or nameof(PasswordAccountBindingRowViewModel.IsInvalidAddress))
            {
                ReevaluateBindingsError();
                RefreshPresentationState();
            }
        }

        private void UnsubscribeAllBindingRows()
        {
            foreach (var row in Bindings)
                row.PropertyChanged -= OnBindingRowPropertyChanged;
        }

        private void UnsubscribeBindingRow(PasswordAccountBindingRowViewModel row)
        {
            row.PropertyChanged -= OnBindingRowPropertyChanged;
        }

        partial void OnAccountNameChanged(string? value)
        {
            // Editing a field clears its own error; the rule is checked again only on submit.
            ErrorAccountName = null;
            RefreshPresentationState();
        }

        partial void OnLoginChanged(string? value)
        {
            ErrorAccountLogin = null;
            // The suggestion filter and the logon-password eligibility both depend on the login
            // text.
            RefreshLoginSuggestionsFilter();
            RecomputeCanChangeLogonPassword();
            RefreshPresentationState();
        }

        partial void OnPasswordChanged(string? value)
        {
            ErrorPassword = null;
            RefreshPresentationState();
        }

        partial void OnConfirmPasswordChanged(string? value)
        {
            ErrorConfirmPassword = null;
            RefreshPresentationState();
        }

        partial void OnOtpSecretChanged(string? value)
        {
            // The OTP error is evaluated live on each change, unlike the other fields, whose
            // errors are only cleared.
            ErrorOtpSecret = ResolveOtpSecretError();
            RefreshPresentationState();
        }

        partial void OnCanEditChanged(bool value)
        {
            RefreshPresentationState();
        }

        partial void OnChangeLogonPasswordChanged(bool value)
        {
            // Turning the option off mirrors Password into ConfirmPassword, so the confirmation
            // field cannot hold a stale value.
            if (!value)
                ConfirmPassword = Password;
            RefreshPresentationState();
        }

        partial void OnIsUnlockAccountChanged(bool value)
        {
            RefreshPresentationState();
        }

        partial void OnSelectedAccountKindChanged(PasswordAccountKind value)
        {
            // The kind drives IsUnlockAccount. The Windows-user defaults are applied before
            // eligibility is recomputed because they can change the account type and the login.
            IsUnlockAccount = value == PasswordAccountKind.PcUnlock;
            ApplyWindowsUserDefaults();
            RecomputeCanChangeLogonPassword();
            // Flipping kinds may make the binding-required error go away (or
            // come back) without any binding row changing, so refresh it here.
            ReevaluateBindingsError();
            RefreshPresentationState();
        }

        partial void OnWindowsAccountTypeChanged(LoginType value)
        {
            // Any assignment made outside SetWindowsAccountTypeFromDefault, such as one from the
            // combo box, counts as the user's choice.
            if (!_applyingWindowsAccountTypeDefault)
                _windowsAccountTypeChosenByUser = true;
            RecomputeCanChangeLogonPassword();
            RefreshPresentationState();
        }

        partial void OnIsEditingOtpChanged(bool value)
        {
            RefreshPresentationState();
        }

        partial void OnOtpSettingsChanged(OtpFlags value)
        {
            RefreshPresentationState();
        }

        partial void OnSelectedWebsiteToAddChanged(AppInfo? value)
        {
            // Null comes from resetting the picker, and returning here keeps that reset from
            // re-entering the add command.
            if (value is null)
                return;

            AddSelectedWebsiteToBindings();
        }

        partial void OnSelectedAppToAddChanged(AppInfo? value)
        {
            if (value is null)
                return;

            AddSelectedAppToBindings();
        }
    }
}
