using SolriRio.UserActions;

namespace SolriRio.Hotkeys;

/// <summary>
/// Persisted hotkey binding.
/// </summary>
public sealed class HotkeyBinding
{
    /// <summary>
    /// Stable numeric ID for <c>RegisterHotKey</c> / <c>WM_HOTKEY</c>. Bindings register
    /// to the OS with this exact value, so each binding must be unique.
    /// </summary>
    public int HotkeyId { get; set; }

    /// <summary>Whether the binding is active.</summary>
    public bool Enabled { get; set; }

    /// <summary>Action to dispatch when the hotkey fires.</summary>
    public UserAction? Action { get; set; }

    /// <summary>
    /// Human-readable chord. Parsed by <see cref="HotkeyKeystrokeParser"/>.
    /// </summary>
    public string Keystroke { get; set; } = string.Empty;
}
