/*
 * Registers the configured global hotkeys against a window handle and turns WM_HOTKEY
 * notifications into routed user actions. RegisterAsync must run first: it stores the window
 * handle, the dispatcher queue and the binding list that OnWmHotkey searches by id and that
 * Unregister and ReloadAsync release. ReloadAsync re-reads the settings, registers the bindings
 * again and reports an outcome per id. Suspend and Resume only gate message handling, while the OS
 * registrations remain. Matched actions run on the dispatcher queue, and their exceptions are
 * logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SolriRio.UserActions;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;

namespace SolriRio.Hotkeys;

/// <summary>
/// Default <see cref="IGlobalHotkeyRegistration"/>: registers the user-configured global
/// hotkeys and dispatches matching WM_HOTKEY messages onto the dispatcher queue, where
/// <see cref="IUserActionRouter"/> handles the bound action.
/// </summary>
public sealed class GlobalHotkeySource : IGlobalHotkeyRegistration
{
    /// <summary>
    /// This flag is ORed into every registration so that a held chord fires once instead of
    /// repeating; for example, Ctrl (0x0002) is registered as 0x4002.
    /// </summary>
    private const uint ModNoRepeat = 0x4000;

    private readonly IHotkeySettingsProvider _settingsProvider;
    private readonly IUserActionRouter _router;
    private readonly ILogger<GlobalHotkeySource> _logger;

    private nint _hwnd;
    private DispatcherQueue? _dispatcherQueue;
    private bool _registered;
    private bool _suspended;
    /// <summary>
    /// The list that hotkey ids are resolved against; it starts empty, so a WM_HOTKEY that arrives
    /// before registration matches nothing.
    /// </summary>
    private IReadOnlyList<ResolvedHotkeyBinding> _registeredBindings = Array.Empty<ResolvedHotkeyBinding>();

    public GlobalHotkeySource(
        IHotkeySettingsProvider settingsProvider,
        IUserActionRouter router,
        ILogger<GlobalHotkeySource> logger)
    {
        _settingsProvider = settingsProvider ?? throw new ArgumentNullException(nameof(settingsProvider));
        _router = router ?? throw new ArgumentNullException(nameof(router));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task RegisterAsync(nint hwnd, DispatcherQueue dispatcherQueue, CancellationToken cancellationToken = default)
    {
        _hwnd = hwnd;
        _dispatcherQueue = dispatcherQueue;

        var bindings = await _settingsProvider.GetResolvedBindingsAsync(cancellationToken);
        // The list is stored before the registration loop, so OnWmHotkey and Unregister work from
        // the whole resolved list.
        _registeredBindings = bindings;

        foreach (var b in bindings)
        {
            // A failed registration is only logged; the loop continues and the remaining bindings
            // are still registered.
            var ok = RegisterHotKey(_hwnd, b.HotkeyId, b.Modifiers | ModNoRepeat, b.VirtualKey);
            if (ok)
            {
                _logger.LogInformation("Registered global hotkey for {Action} ({Keystroke}, id {Id}).",
                    b.Action, b.Keystroke, b.HotkeyId);
            }
            else
            {
                // The error is read immediately, before any other P/Invoke can replace the
                // captured last error.
                var err = Marshal.GetLastWin32Error();
                _logger.LogWarning("RegisterHotKey failed for {Action} (id {Id}, mod 0x{Mod:X}, vk 0x{Vk:X}): Win32 error {Error}.",
                    b.Action, b.HotkeyId, b.Modifiers, b.VirtualKey, err);
            }
        }

        _registered = true;
    }

    public void Unregister()
    {
        // Does nothing if registration never ran or unregistration already happened; _hwnd is
        // reset below, so a second call returns here.
        if (!_registered || _hwnd == IntPtr.Zero)
        {
            return;
        }

        foreach (var b in _registeredBindings)
        {
            // A false result is logged at debug level and does not stop the loop.
            if (!UnregisterHotKey(_hwnd, b.HotkeyId))
            {
                var err = Marshal.GetLastWin32Error();
                _logger.LogDebug("UnregisterHotKey id {Id} returned false: Win32 error {Error}.", b.HotkeyId, err);
            }
        }

        _registered = false;
        _hwnd = IntPtr.Zero;
    }

    /// <summary>
    /// While suspended, incoming WM_HOTKEY messages are ignored (the binding stays registered
    /// in the OS). Call <see cref="Resume"/> to handle them again.
    /// </summary>
    public void Suspend() => _suspended = true;

    public void Resume() => _suspended = false;

    /// <summary>
    /// wParam carries the id that was passed to RegisterHotKey; suspension, an unknown id or a
    /// missing queue drops the message silently.
    /// </summary>
    public void OnWmHotkey(nint wParam)
    {
        if (_suspended)
        {
            return;
        }

        var id = (int)wParam;
        // If two bindings share an id, the first match wins.
        var resolved = _registeredBindings.FirstOrDefault(b => b.HotkeyId == id);
        if (resolved is null)
        {
            return;
        }

        var queue = _dispatcherQueue;
        if (queue is null)
        {
            return;
        }

        var action = resolved.Action;
        queue.TryEnqueue(DispatcherQueuePriority.Normal, async () =>
        {
            // Exceptions are caught inside the queued callback so a failing handler never escapes
            // onto the dispatcher; because CancellationToken.None is passed, the routed action
            // cannot be cancelled from here.
            try
            {
                await _router.HandleAsync(action, CancellationToken.None);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unhandled exception dispatching hotkey action {Action}.", action);
            }
        });
    }

    /// <summary>
    /// Returns an empty map when there is no window handle, that is, before RegisterAsync or after
    /// Unregister.
    /// </summary>
    public async Task<IReadOnlyDictionary<int, HotkeyBindingError>> ReloadAsync(CancellationToken cancellationToken)
    {
        if (_hwnd == IntPtr.Zero)
        {
            return new Dictionary<int, HotkeyBindingError>();
        }

        foreach (var b in _registeredBindings)
        {
            if (!UnregisterHotKey(_hwnd, b.HotkeyId))
            {
                var err = Marshal.GetLastWin32Error();
                _logger.LogDebug("ReloadAsync: UnregisterHotKey id {Id} returned false: Win32 error {Error}.", b.HotkeyId, err);
            }
        }
        // The list is cleared before the settings are awaited, so a WM_HOTKEY that arrives during
        // the await matches no binding.
        _registeredBindings = Array.Empty<ResolvedHotkeyBinding>();

        var bindings = await _settingsProvider.GetResolvedBindingsAsync(cancellationToken);
        // Holds one entry per binding id, with None on success; a duplicate id overwrites the
        // earlier result.
        var errors = new Dictionary<int, HotkeyBindingError>(bindings.Count);
        var newBound = new List<ResolvedHotkeyBinding>(bindings.Count);
        foreach (var b in bindings)
        {
            var ok = RegisterHotKey(_hwnd, b.HotkeyId, b.Modifiers | ModNoRepeat, b.VirtualKey);
            if (ok)
            {
                // Only successful registrations are kept, so the next reload unregisters just
                // these.
                newBound.Add(b);
                errors[b.HotkeyId] = HotkeyBindingError.None;
            }
            else
            {
                var err = Marshal.GetLastWin32Error();
                // Error 1409 maps to AlreadyRegistered and any other code maps to Unavailable;
                // these failures are returned to the caller rather than logged.
                var kind = err == 1409 ? HotkeyBindingError.AlreadyRegistered : HotkeyBindingError.Unavailable;
                errors[b.HotkeyId] = kind;
            }
        }
        _registeredBindings = newBound;
        return errors;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint hWnd, int id);
}
