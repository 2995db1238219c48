namespace SolriRio.Hotkeys;

/// <summary>The persisted hotkey settings: every binding, enabled or not.</summary>
public sealed class HotkeySettings
{
    public List<HotkeyBinding> Bindings { get; set; } = [];
}
