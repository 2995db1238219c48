/*
 * Receives Windows power notifications through a hidden, zero-sized window and hands them to two
 * callbacks supplied by the owner. The constructor registers a window class whose procedure is
 * WndProc, creates the window, and then subscribes it to six power-setting GUIDs. Windows then
 * sends WM_POWERBROADCAST to WndProc. WndProc passes setting changes to the setting callback as
 * GUID, data pointer and length, and passes every other event code to the event callback as a
 * PowerBroadcastStatus. Messages arrive only while the creating thread pumps its message queue.
 * Dispose releases the notification handles and then the window.
 */
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
using static ServiceLibrary.Implementation.Modules.PowerMonitoring.NativeMethods;

namespace ServiceLibrary.Implementation.Modules.PowerMonitoring.ModernStandby;

/// <summary>
/// Represents a hidden window for receiving power-related notifications.
/// </summary>
/// <remarks>
/// This class creates a hidden window that processes power events
/// (<see cref="WM_POWERBROADCAST"/>) and power setting changes.
/// 
/// Use case:
/// - Detect display on/off events for managing application behavior.
/// 
/// Note:
/// - Only one INSTANCE of this is permitted.
/// </remarks>
internal class PowerEventWindow : IDisposable
{
    /// <summary>
    /// Holds the same value as NativeMethods.GUID_CONSOLE_DISPLAY_STATE but is public, so outside
    /// code can compare it with the GUID the setting callback receives.
    /// </summary>
    public static readonly Guid GUID_CONSOLE_DISPLAY_STATE = NativeMethods.GUID_CONSOLE_DISPLAY_STATE;

    private readonly ILogger _logger;
    private readonly Action<PowerBroadcastStatus> _powerEventCallback;
    private readonly Action<Guid, IntPtr, uint> _powerSettingCallback;
    private readonly IntPtr _hwnd;
    /// <summary>
    /// The delegate is kept in a field because native code holds only the function pointer made
    /// from it. If the delegate were garbage collected, the next message Windows sends to the
    /// window would call freed code.
    /// </summary>
    private readonly WndProcDelegate _wndProcDelegate;
    /// <summary>
    /// Holds only the registrations that returned a non-null handle; Dispose unregisters exactly
    /// these.
    /// </summary>
    private readonly List<IntPtr> _powerNotifyHandles = new();

    private const int WM_POWERBROADCAST = 0x0218;
    /// <summary>
    /// This wParam value of WM_POWERBROADCAST means lParam points to a POWERBROADCAST_SETTING block
    /// rather than carrying a plain event code.
    /// </summary>
    private const int PBT_POWERSETTINGCHANGE = 0x8013;

    public IntPtr Handle => _hwnd;

    public PowerEventWindow(ILogger logger,
                           Action<PowerBroadcastStatus> powerEventCallback,
                           Action<Guid, IntPtr, uint> powerSettingCallback)
    {
        _logger = logger;
        _powerEventCallback = powerEventCallback;
        _powerSettingCallback = powerSettingCallback;

        // The delegate must be assigned before the class structure is built, because its function
        // pointer is taken from this field.
        _wndProcDelegate = WndProc;

        // Register window class
        WNDCLASSEX wndClass = new WNDCLASSEX
        {
            cbSize = Marshal.SizeOf<WNDCLASSEX>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_wndProcDelegate),
            lpszClassName = "ModernStandbyPowerWindow",
            hInstance = GetModuleHandle(null)
        };

        // RegisterClassEx returns 0 on failure. The class name is fixed and Dispose never
        // unregisters the class, so a second construction in the same process fails at this point.
        var classAtom = RegisterClassEx(ref wndClass);
        if (classAtom == 0)
        {
            throw new InvalidOperationException($"Failed to register window class. Error: {Marshal.GetLastWin32Error()}");
        }

        // Create window
        _hwnd = CreateWindowEx(
            0,
            wndClass.lpszClassName,
            "PowerEventWindow",
            0, 0, 0, 0, 0,
            IntPtr.Zero,
            IntPtr.Zero,
            wndClass.hInstance,
            IntPtr.Zero);

        if (_hwnd == IntPtr.Zero)
        {
            throw new InvalidOperationException($"Failed to create window. Error: {Marshal.GetLastWin32Error()}");
        }

        // Register for power setting notifications
        RegisterPowerSettings();
    }

    /// <summary>
    /// Attempts all six registrations. A failed one is only logged, so construction succeeds even
    /// if none of them register.
    /// </summary>
    private void RegisterPowerSettings()
    {
        // Register for all power settings we want to monitor
        RegisterPowerSetting(GUID_CONSOLE_DISPLAY_STATE, "Console Display State");
        RegisterPowerSetting(NativeMethods.GUID_SESSION_DISPLAY_STATUS, "Session Display Status");
        RegisterPowerSetting(NativeMethods.GUID_MONITOR_POWER_ON, "Monitor Power");
        RegisterPowerSetting(NativeMethods.GUID_ACDC_POWER_SOURCE, "AC/DC Power Source");
        RegisterPowerSetting(NativeMethods.GUID_BATTERY_PERCENTAGE_REMAINING, "Battery Percentage");
        RegisterPowerSetting(NativeMethods.GUID_SYSTEM_AWAYMODE, "System Away Mode");

        // The count covers only registrations that returned a handle, so it can be lower than six
        // even when no warning was logged.
        _logger.LogInformation("Registered {Count} power setting notifications", _powerNotifyHandles.Count);
    }

    private void RegisterPowerSetting(Guid guid, string name)
    {
        // DEVICE_NOTIFY_WINDOW_HANDLE makes the first argument a window handle, so changes arrive
        // as WM_POWERBROADCAST with PBT_POWERSETTINGCHANGE.
        var handle = RegisterPowerSettingNotification(
            _hwnd,
            ref guid,
            DEVICE_NOTIFY_WINDOW_HANDLE);

        // The error code is read at once, before the logging calls below can overwrite the
        // thread's last-error value.
        int lastError = Marshal.GetLastWin32Error();

        if (handle != IntPtr.Zero)
        {
            // Only stored handles are unregistered later. The null-handle branch below stores
            // nothing, so Dispose has nothing to release for that setting.
            _powerNotifyHandles.Add(handle);
            _logger.LogDebug("Successfully registered for {Name} notifications (Handle: {Handle})", name, handle);
        }
        else if (lastError == 0)
        {
            // Error 0 means the function succeeded but returned a NULL pointer
            // This is often normal for power setting notifications on certain systems
            // The registration likely succeeded, just not returning a handle
            _logger.LogDebug("Successfully registered for {Name} notifications (no handle returned, this is normal)", name);
        }
        else
        {
            _logger.LogWarning("Failed to register for {Name} notifications. Error: {Error} (0x{ErrorHex:X})",
                name, lastError, lastError);
        }
    }

    /// <summary>
    /// Callback exceptions are caught and logged here so they never unwind into the native caller.
    /// Every message, handled or not, ends in DefWindowProc.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
    {
        switch (msg)
        {
            case WM_POWERBROADCAST:
                var wParamValue = wParam.ToInt32();

                // Handle power setting changes (Modern Standby display state)
                if (wParamValue == PBT_POWERSETTINGCHANGE)
                {
                    try
                    {
                        // lParam is a fixed header (setting GUID and data length) followed
                        // directly by the setting's data bytes. Those bytes are therefore at
                        // lParam plus the header's managed size, and the pointer is only valid
                        // while this message is being handled.
                        var setting = Marshal.PtrToStructure<POWERBROADCAST_SETTING>(lParam);
                        _logger.LogDebug("Power setting change received: {Guid}, DataLength: {Length}",
                            setting.PowerSetting, setting.DataLength);

                        // Calculate pointer to data array
                        IntPtr dataPtr = IntPtr.Add(lParam, Marshal.SizeOf<POWERBROADCAST_SETTING>());

                        // Invoke callback with the power setting change
                        _powerSettingCallback.Invoke(setting.PowerSetting, dataPtr, setting.DataLength);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error handling power setting change");
                    }
                }
                else
                {
                    // Handle traditional power events (suspend/resume)
                    var powerEvent = (PowerBroadcastStatus)wParamValue;

                    try
                    {
                        _logger.LogDebug("Traditional power event received: {Status}", powerEvent);
                        _powerEventCallback.Invoke(powerEvent);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error in power event callback");
                    }
                }
                break;
        }

        // Returns the default processing result for WM_POWERBROADCAST as well as for every other
        // message.
        return DefWindowProc(hwnd, msg, wParam, lParam);
    }

    /// <summary>
    /// Notifications are unregistered before the window is destroyed, so nothing stays registered
    /// against a dead handle. Clearing the list stops a repeated Dispose from unregistering the
    /// same handles again. DestroyWindow only succeeds on the thread that created the window.
    /// </summary>
    public void Dispose()
    {
        foreach (var handle in _powerNotifyHandles)
        {
            UnregisterPowerSettingNotification(handle);
        }
        _powerNotifyHandles.Clear();

        if (_hwnd != IntPtr.Zero)
        {
            DestroyWindow(_hwnd);
        }
    }
}
