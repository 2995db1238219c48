/*
 * Tests how the client matches accounts to the foreground app and types credentials.
 * AccountMatcher ranks bindings by precision, and CredentialOrchestrator offers only the
 * best-ranked accounts, types the login or password, asks for and stores a missing password, and
 * otherwise adds an account or warns. HotkeySettingsProvider saves bindings to a temp folder and
 * resolves only usable ones. Flow implements the interfaces the orchestrator takes and records
 * what it is asked.
 */
using System.Collections.ObjectModel;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using SolriRio.Common.Enums;
using SolriRio.Common.PasswordManager;
using SolriRio.Common.PasswordManager.Storage;
using SolriRio.Contracts.Core;
using SolriRio.Contracts.Services;
using SolriRio.Core.Services;
using SolriRio.Hotkeys;
using SolriRio.Models;
using SolriRio.Services;
using SolriRio.UserActions;
using Valvavan.ARM;

namespace Security.Tests.App;

public class CredentialFlowTests
{
    /// <summary>
    /// One AppInfo with a URL, a description and a process name, so each binding kind can match it.
    /// </summary>
    private static readonly AppInfo Mail = new() { Domain = "https://mail.example.com/inbox", Description = "Mail App", ProcessName = "mailapp" };

    /// <summary>
    /// StorageId is the name's UTF-8 bytes, which lets Flow key stored passwords by account name.
    /// </summary>
    private static AccountRecord Account(string name, string? urls = null, string? apps = null, string login = "me") =>
        new() { Name = name, Login = login, Urls = urls, Apps = apps, StorageId = Encoding.UTF8.GetBytes(name) };

    [Fact]
    public void Accounts_match_through_their_most_specific_binding_ordered_from_the_most_specific()
    {
        var matches = new AccountMatcher().SelectMatching(Mail,
        [
            Account("process", apps: "MAILAPP"),
            Account("parent", urls: "@example.com"),
            Account("other", urls: "example.org", apps: "notepad"),
            Account("description", apps: "mail app"),
            Account("both", urls: "www.mail.example.com", apps: "mailapp"),
            Account("lookalike", urls: "ail.example.com"),
        ]);

        Assert.Equal(["both", "parent", "description", "process"], matches.Select(m => m.Account.Name));
        Assert.Equal([BindingMatchPrecision.ExactDomain, BindingMatchPrecision.Subdomain, BindingMatchPrecision.AppDescription, BindingMatchPrecision.ProcessName],
            matches.Select(m => m.Precision));
        // Binding is the account's text as written, with the @ kept.
        Assert.Equal("@example.com", matches[1].Binding);
    }

    [Fact]
    public async Task Only_the_most_specific_matches_are_offered_and_the_picked_ones_login_is_typed()
    {
        // Two accounts share the exact domain and one sits on the parent, so only the first two
        // are offered; the picked account's login is typed without Enter because AddEnter stays
        // false.
        var flow = new Flow(Account("one", urls: "mail.example.com", login: "corp\\ann"), Account("two", urls: "mail.example.com", login: "bob"),
            Account("parent", urls: "example.com"));
        flow.Pick = "two";
        await flow.Build().HandleAsync(UserAction.InputLogin, Mail, CancellationToken.None);

        Assert.Equal(["one", "two"], flow.Offered);
        Assert.Equal(("bob", false), Assert.Single(flow.Typed));

        // The only account of the best precision is typed without asking; no pick types nothing.
        flow = new Flow(Account("one", urls: "mail.example.com", login: "corp\\ann"), Account("parent", urls: "example.com"));
        // A domain-only AppInfo leaves one best match, and its domain-prefixed login is typed
        // unchanged.
        await flow.Build().HandleAsync(UserAction.InputLogin, new AppInfo { Domain = "mail.example.com" }, CancellationToken.None);
        Assert.Null(flow.Offered);
        Assert.Equal("corp\\ann", Assert.Single(flow.Typed).Text);

        // No account is named null, so PickAsync returns null and nothing is typed.
        flow = new Flow(Account("one", apps: "mailapp"), Account("two", apps: "mailapp")) { Pick = null };
        await flow.Build().HandleAsync(UserAction.InputLogin, Mail, CancellationToken.None);
        Assert.Empty(flow.Typed);
    }

    [Fact]
    public async Task A_missing_password_is_asked_for_stored_and_typed_and_no_match_adds_an_account_or_warns()
    {
        // No password is stored for "one", so the text from CollectAsync is stored under that name
        // and typed with Enter.
        var flow = new Flow(Account("one", apps: "mailapp")) { Collected = "n3w!", AddEnter = true };
        await flow.Build().HandleAsync(UserAction.InputPassword, Mail, CancellationToken.None);
        Assert.Equal(("n3w!", true), Assert.Single(flow.Typed));
        Assert.Equal("n3w!", Encoding.UTF8.GetString(flow.Passwords["one"]));

        // The only account is bound to notepad, so nothing matches; with AutoCreate the
        // add-account flow runs once, and without it an OTP request gets one warning.
        flow = new Flow(Account("one", apps: "notepad")) { AutoCreate = true };
        await flow.Build().HandleAsync(UserAction.InputPassword, Mail, CancellationToken.None);
        Assert.Equal(1, flow.AddAccountRuns);

        flow = new Flow(Account("one", apps: "notepad"));
        await flow.Build().HandleAsync(UserAction.InputOtp, Mail, CancellationToken.None);
        Assert.Equal((0, NotificationsTypes.Warning), (flow.AddAccountRuns, Assert.Single(flow.Notes).Type));
    }

    [Fact]
    public async Task Saved_hotkeys_resolve_to_the_enabled_bindings_whose_chord_parses()
    {
        // A new folder per run, so no settings saved by earlier runs are read.
        var options = Options.Create(new LocalSettingsOptions { ApplicationDataFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) });
        // Only the first binding should resolve: the second is disabled, the third's chord puts
        // the key first, and the fourth leaves Action at its default.
        await new HotkeySettingsProvider(new LocalSettingsService(new FileService(), options), NullLogger<HotkeySettingsProvider>.Instance).SaveSettingsAsync(new HotkeySettings
        {
            Bindings =
            [
                new() { HotkeyId = 1, Enabled = true, Action = UserAction.InputLogin, Keystroke = "Ctrl+Alt+L" },
                new() { HotkeyId = 2, Enabled = false, Action = UserAction.InputPassword, Keystroke = "Ctrl+Alt+P" },
                new() { HotkeyId = 3, Enabled = true, Action = UserAction.InputOtp, Keystroke = "O+Ctrl" },
                new() { HotkeyId = 4, Enabled = true, Keystroke = "Ctrl+Alt+A" },
            ],
        }, CancellationToken.None);

        // A second provider over a new settings service reads back what the first one saved in the
        // same folder.
        var resolved = await new HotkeySettingsProvider(new LocalSettingsService(new FileService(), options), NullLogger<HotkeySettingsProvider>.Instance)
            .GetResolvedBindingsAsync(CancellationToken.None);
        // A resolved binding carries the id, action, chord text, modifier mask and key.
        Assert.Equal(new ResolvedHotkeyBinding(1, UserAction.InputLogin, "Ctrl+Alt+L", 0x3, 'L'), Assert.Single(resolved));
    }

    /// <summary>
    /// Serves the accounts given to its constructor; the public fields steer its answers, and the
    /// lists record what the orchestrator asked.
    /// </summary>
    private sealed class Flow(params AccountRecord[] accounts) : IHwVaultPasswordManagerStore, IAccountPicker, IPasswordInputProvider,
        ICredentialUserSettings, IAddAccountOrchestrator, IForegroundWindow, INotificationsService
    {
        public string? Pick;
        public string? Collected;
        public bool AddEnter, AutoCreate;
        public List<string>? Offered;
        public int AddAccountRuns;
        public Dictionary<string, byte[]> Passwords { get; } = [];
        public List<(string Text, bool Enter)> Typed { get; } = [];
        public List<(string Message, NotificationsTypes Type)> Notes { get; } = [];

        /// <summary>
        /// This object fills seven of the orchestrator's arguments; the last delegate records each
        /// typed text with its Enter flag, copying the characters into a new string.
        /// </summary>
        public CredentialOrchestrator Build() => new(this, new AccountMatcher(), this, this, new LoginFormatter(), this, this, this, this,
            (text, enter) => Typed.Add((new string(text), enter)), NullLogger<CredentialOrchestrator>.Instance);

        public Task<IReadOnlyList<AccountRecord>> LoadAccountsAsync(CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<AccountRecord>>(accounts);
        /// <summary>
        /// Both directions copy the bytes, so later changes the caller makes to its array, such as
        /// clearing it, don't reach the stored password.
        /// </summary>
        public Task<byte[]?> GetPasswordAsync(byte[] storageId, CancellationToken cancellationToken) =>
            Task.FromResult(Passwords.TryGetValue(Encoding.UTF8.GetString(storageId), out var p) ? p.ToArray() : null);
        public Task SetPasswordAsync(byte[] storageId, byte[] password, CancellationToken cancellationToken)
        {
            Passwords[Encoding.UTF8.GetString(storageId)] = password.ToArray();
            return Task.CompletedTask;
        }
        /// <summary>
        /// Every account's OTP is 123456.
        /// </summary>
        public Task<string?> GetOtpAsync(byte[] storageId, CancellationToken cancellationToken) => Task.FromResult<string?>("123456");
        public Task<HwVaultStoreAvailability> GetVaultAvailabilityAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<AccountRecord> SaveOrUpdateAccountAsync(SaveAccountRequest request, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task DeleteAccountAsync(byte[] storageId, CancellationToken cancellationToken) => throw new NotSupportedException();

        /// <summary>
        /// Records the offered names and returns the candidate named Pick, or null.
        /// </summary>
        public Task<AccountRecord?> PickAsync(IReadOnlyList<AccountRecord> candidates, CancellationToken cancellationToken)
        {
            Offered = candidates.Select(c => c.Name).ToList();
            return Task.FromResult(candidates.FirstOrDefault(c => c.Name == Pick));
        }
        public Task<byte[]?> CollectAsync(AccountRecord account, CancellationToken cancellationToken) =>
            Task.FromResult(Collected is null ? null : Encoding.UTF8.GetBytes(Collected));
        public Task<bool> GetAddEnterAfterInputAsync(CancellationToken cancellationToken) => Task.FromResult(AddEnter);
        public Task<bool> GetAutoCreateAccountIfNotFoundAsync(CancellationToken cancellationToken) => Task.FromResult(AutoCreate);
        public Task HandleAsync(AppInfo foreground, CancellationToken cancellationToken) { AddAccountRuns++; return Task.CompletedTask; }
        public nint Capture() => 42;
        public int? GetProcessId(nint handle) => 7;
        /// <summary>
        /// Succeeds only for the handle Capture returned.
        /// </summary>
        public Task<bool> RestoreAsync(nint handle, CancellationToken cancellationToken) => Task.FromResult(handle == 42);

        public ReadOnlyObservableCollection<NotificationModel> Notifications => throw new NotSupportedException();
        public Task InitializeAsync() => Task.CompletedTask;
        public void Notify(string message, string title, NotificationsTypes type, string callerFilePath = "", string callerMemberName = "") => Notes.Add((message, type));
        public void NotifyWithAction(string message, string title, NotificationsTypes type, string actionContent, string actionArguments, string callerFilePath = "", string callerMemberName = "") => Notes.Add((message, type));
        public void ResetNewNotificationsCount() { }
    }
}
