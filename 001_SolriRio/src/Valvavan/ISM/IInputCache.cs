using System.Windows.Automation;

namespace Valvavan.ISM;

/// <summary>
/// The input field the user last typed in, for placing an overlay next to it.
/// </summary>
public interface IInputCache
{
    /// <summary>The UI Automation element of the edit or password field that last had the keyboard focus; null before any.</summary>
    AutomationElement? CachedField { get; }
}
