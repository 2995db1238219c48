using SolriRio.UserActions;

namespace SolriRio.Hotkeys;

/// <summary>An enabled binding whose keystroke parsed into the RegisterHotKey pair.</summary>
public sealed record ResolvedHotkeyBinding(int HotkeyId, UserAction Action, string Keystroke, uint Modifiers, uint VirtualKey);
