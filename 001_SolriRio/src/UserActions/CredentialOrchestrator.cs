using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Extensions.Logging;
using SolriRio.Common.Enums;
using SolriRio.Contracts.Core;
using SolriRio.Contracts.Services;
using SolriRio.Helpers;
using Valvavan.ARM;

namespace SolriRio.UserActions;

/// <summary>
/// Types the login, password or one-time code of the account bound to the foreground app into
/// it. Among several matches only those of the most specific precision are offered, and the user
/// picks one; an account without a stored password gets one from the user, which is stored before
/// it is typed.
/// </summary>
public sealed class CredentialOrchestrator : ICredentialOrchestrator
{
    private readonly IHwVaultPasswordManagerStore _store;
    private readonly IAccountMatcher _matcher;
    private readonly IAccountPicker _picker;
    private readonly IPasswordInputProvider _passwordInput;
    private readonly ILoginFormatter _loginFormatter;
    private readonly ICredentialUserSettings _settings;
    private readonly IAddAccountOrchestrator _addAccountOrchestrator;
    private readonly IForegroundWindow _foregroundWindow;
    private readonly INotificationsService _notifications;
    private readonly Action<char[], bool> _type;
    private readonly ILogger<CredentialOrchestrator> _logger;

    public CredentialOrchestrator(
        IHwVaultPasswordManagerStore store,
        IAccountMatcher matcher,
        IAccountPicker picker,
        IPasswordInputProvider passwordInput,
        ILoginFormatter loginFormatter,
        ICredentialUserSettings settings,
        IAddAccountOrchestrator addAccountOrchestrator,
        IForegroundWindow foregroundWindow,
        INotificationsService notifications,
        ILogger<CredentialOrchestrator> logger)
        : this(store, matcher, picker, passwordInput, loginFormatter, settings, addAccountOrchestrator,
               foregroundWindow, notifications, KeyboardInput.Type, logger)
    {
    }

    /// <summary>
    /// The typing is passed in rather than sent to Windows, so the choices can run without a
    /// desktop.
    /// </summary>
    internal CredentialOrchestrator(
        IHwVaultPasswordManagerStore store,
        IAccountMatcher matcher,
        IAccountPicker picker,
        IPasswordInputProvider passwordInput,
        ILoginFormatter loginFormatter,
        ICredentialUserSettings settings,
        IAddAccountOrchestrator addAccountOrchestrator,
        IForegroundWindow foregroundWindow,
        INotificationsService notifications,
        Action<char[], bool> type,
        ILogger<CredentialOrchestrator> logger)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _matcher = matcher ?? throw new ArgumentNullException(nameof(matcher));
        _picker = picker ?? throw new ArgumentNullException(nameof(picker));
        _passwordInput = passwordInput ?? throw new ArgumentNullException(nameof(passwordInput));
        _loginFormatter = loginFormatter ?? throw new ArgumentNullException(nameof(loginFormatter));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _addAccountOrchestrator = addAccountOrchestrator ?? throw new ArgumentNullException(nameof(addAccountOrchestrator));
        _foregroundWindow = foregroundWindow ?? throw new ArgumentNullException(nameof(foregroundWindow));
        _notifications = notifications ?? throw new ArgumentNullException(nameof(notifications));
        _type = type ?? throw new ArgumentNullException(nameof(type));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task HandleAsync(UserAction action, AppInfo foreground, CancellationToken cancellationToken)
    {
        // The router has the target window in front when this runs; a picker or password overlay
        // takes the focus, so it is brought back before typing.
        nint window = _foregroundWindow.Capture();

        var matches = _matcher.SelectMatching(foreground, await _store.LoadAccountsAsync(cancellationToken));
        if (matches.Count == 0)
        {
            // Not awaited, as the router starts it: the add-account flow runs on its own.
            if (await _settings.GetAutoCreateAccountIfNotFoundAsync(cancellationToken))
                _ = _addAccountOrchestrator.HandleAsync(foreground, cancellationToken);
            else
                _notifications.Notify("Action_Toast_NoAccount".Localize(), Strings.ApplicationName, NotificationsTypes.Warning);
            return;
        }

        if (await ChooseAsync(matches, cancellationToken) is not { } match)
            return;

        char[]? text = action switch
        {
            UserAction.InputLogin => _loginFormatter.Format(match).ToCharArray(),
            UserAction.InputPassword => await ReadPasswordAsync(match, cancellationToken),
            UserAction.InputOtp => (await _store.GetOtpAsync(match.Account.StorageId, cancellationToken))?.ToCharArray(),
            _ => null,
        };
        if (text is null)
            return;

        try
        {
            bool addEnter = await _settings.GetAddEnterAfterInputAsync(cancellationToken);
            if (!await _foregroundWindow.RestoreAsync(window, cancellationToken))
            {
                _logger.LogWarning("The window of {Action} could not be brought back; nothing is typed.", action);
                _notifications.Notify("Action_Toast_WindowLost".Localize(), Strings.ApplicationName, NotificationsTypes.Warning);
                return;
            }

            _type(text, addEnter);
        }
        finally
        {
            Array.Clear(text);
        }
    }

    /// <summary>
    /// The match to use: the only one of the most specific precision, or the one the user picks
    /// among them; null when the user picks none.
    /// </summary>
    private async Task<AccountMatch?> ChooseAsync(IReadOnlyList<AccountMatch> matches, CancellationToken cancellationToken)
    {
        var top = matches.Min(m => m.Precision);
        var best = matches.Where(m => m.Precision == top).ToList();
        if (best.Count == 1)
            return best[0];

        var picked = await _picker.PickAsync(best.Select(m => m.Account).ToList(), cancellationToken);
        return best.FirstOrDefault(m => ReferenceEquals(m.Account, picked));
    }

    /// <summary>The stored password, or one the user gives, which is stored first; null when none is given.</summary>
    private async Task<char[]?> ReadPasswordAsync(AccountMatch match, CancellationToken cancellationToken)
    {
        byte[]? password = await _store.GetPasswordAsync(match.Account.StorageId, cancellationToken);
        if (password is null)
        {
            password = await _passwordInput.CollectAsync(match.Account, cancellationToken);
            if (password is null)
                return null;
            await _store.SetPasswordAsync(match.Account.StorageId, password, cancellationToken);
        }

        try
        {
            return Encoding.UTF8.GetChars(password);
        }
        finally
        {
            Array.Clear(password);
        }
    }
}

/// <summary>Typing into the foreground window (Win32 SendInput).</summary>
internal static class KeyboardInput
{
    private const uint InputKeyboard = 1;
    private const uint KeyeventfKeyup = 0x0002;
    private const uint KeyeventfUnicode = 0x0004;
    private const ushort VkReturn = 0x0D;

    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT
    {
        public uint type;
        public InputUnion u;
    }

    /// <summary>The union sized by its largest member, as SendInput checks the size.</summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT
    {
        public int dx, dy;
        public uint mouseData;
        public uint dwFlags;
        public uint time;
        public UIntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public UIntPtr dwExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    /// <summary>Each character as a Unicode key press, then Enter when asked; the inputs are cleared after sending.</summary>
    public static void Type(char[] text, bool addEnter)
    {
        var inputs = new INPUT[text.Length * 2 + (addEnter ? 2 : 0)];
        for (int i = 0; i < text.Length; i++)
        {
            inputs[2 * i] = Key(0, text[i], KeyeventfUnicode);
            inputs[2 * i + 1] = Key(0, text[i], KeyeventfUnicode | KeyeventfKeyup);
        }
        if (addEnter)
        {
            inputs[^2] = Key(VkReturn, '\0', 0);
            inputs[^1] = Key(VkReturn, '\0', KeyeventfKeyup);
        }

        try
        {
            SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
        }
        finally
        {
            Array.Clear(inputs);
        }
    }

    private static INPUT Key(ushort vk, char c, uint flags) =>
        new() { type = InputKeyboard, u = new InputUnion { ki = new KEYBDINPUT { wVk = vk, wScan = c, dwFlags = flags } } };
}
