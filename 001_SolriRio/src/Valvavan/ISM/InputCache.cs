using System.Windows.Automation;
using SolriRio.Interop;

namespace Valvavan.ISM;

/// <summary>
/// Keeps the edit or password field that last took the keyboard focus, from UI Automation's focus-changed events.
/// Focus moving to anything else leaves the kept field as it is.
/// </summary>
public sealed class InputCache : IInputCache
{
    private readonly int _ownProcessId = Environment.ProcessId;
    private AutomationElement? _cachedField;

    public AutomationElement? CachedField => Volatile.Read(ref _cachedField);

    /// <summary>
    /// Subscribes on a pool thread: a UI Automation client on a UI thread can wait on that thread's own windows.
    /// </summary>
    public Task StartAsync() => Task.Run(() =>
    {
        WpfUiaHostInitializer.EnsureInitialized();
        Automation.AddAutomationFocusChangedEventHandler(OnFocusChanged);
    });

    private void OnFocusChanged(object sender, AutomationFocusChangedEventArgs e)
    {
        if (sender is not AutomationElement element)
            return;

        try
        {
            var current = element.Current;
            if (Keeps(current.ControlType == ControlType.Edit, current.IsPassword, current.ProcessId, _ownProcessId))
                Volatile.Write(ref _cachedField, element);
        }
        catch (ElementNotAvailableException) { } // gone before its properties were read
    }

    /// <summary>
    /// An edit or password field of another process: this process's own fields (the overlays' password box) are
    /// never the one an overlay is placed at.
    /// </summary>
    internal static bool Keeps(bool isEdit, bool isPassword, int processId, int ownProcessId) =>
        (isEdit || isPassword) && processId != ownProcessId;
}
