/*
 * Shows an account picker overlay beside the cached input field and returns the chosen account, or
 * null. Sizes scale by the main window's DPI and the candidate count; the window sits under the
 * field, above it on overflow, or centered on the primary work area. It is built on the main
 * window's dispatcher thread, either directly or through a queued item bridged by a
 * TaskCompletionSource.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SolriRio.Common.PasswordManager.Storage;
using SolriRio.Windows;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Windows.Graphics;
using Valvavan.ISM;
using WinRT.Interop;

namespace SolriRio.Hotkeys;

public sealed class OverlayWindowAccountPicker : IHotkeyAccountPicker
{
    /// <summary>
    /// Its CachedField's bounding rectangle anchors the overlay; without one, the window is
    /// centered.
    /// </summary>
    private readonly IInputCache _inputCache;

    public OverlayWindowAccountPicker(IInputCache inputCache)
    {
        _inputCache = inputCache 
            ?? throw new ArgumentNullException(nameof(inputCache));
    }

    public async Task<AccountRecord?> PickAsync(
        IReadOnlyList<AccountRecord> candidates,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(candidates, nameof(candidates));

        // Cancellation and an empty list both return null before any window is made.
        if (cancellationToken.IsCancellationRequested)
            return null;

        if (candidates.Count is 0)
            return null;

        // Scale factor: 144 DPI gives 1.5, which multiplies every logical size below.
        var dpi = GetDpiForWindow(WindowNative.GetWindowHandle(
            App.MainWindow!)) / 96.0;

        // Window position
        var elementBounds = _inputCache.CachedField?.Current.BoundingRectangle;
        var screen = elementBounds is not null
            ? DisplayArea.GetFromPoint(
                new PointInt32((int)elementBounds.Value.Left, (int)elementBounds.Value.Top),
                DisplayAreaFallback.Nearest).WorkArea
            : DisplayArea.Primary.WorkArea;
        // At scale 1.5 this is 420, widened to the field's width when that is larger.
        var physicalWidth = (int)(280.0 * dpi);
        if (elementBounds is not null)
            physicalWidth = Math.Max(physicalWidth, (int)elementBounds.Value.Width);

        const double rowHeight = 67.0;
        const double chromeHeight = 59.0;
        // Three candidates give 3 * 67 + 59 = 260 logical, 390 at scale 1.5; the clamp to 120..591
        // caps long lists.
        var logicalContentHeight = candidates.Count * rowHeight + chromeHeight;
        var physicalHeight = (int)(logicalContentHeight * dpi);

        physicalHeight = Math.Clamp(
            physicalHeight,
            (int)(80.0 * dpi),
            (int)(394.0 * dpi));

        double x;
        double y;

        if (elementBounds is not null)
        {
            var bounds = elementBounds.Value;

            x = bounds.Left;
            // The window opens 4 logical pixels below the field and is flipped above it when it
            // would pass the work area's bottom.
            y = bounds.Bottom + (int)(4.0 * dpi);

            if (y + physicalHeight > screen.Y + screen.Height)
            {
                y = bounds.Top - physicalHeight;
            }
        }
        else
        {
            // Centered and 40% down: a 1920x1080 area at 0,0 with width 420 gives x = 750, y =
            // 432.
            x = screen.X + (screen.Width - physicalWidth) / 2.0;
            y = screen.Y + screen.Height * 0.4;
        }


        // Only the right edge is kept inside: on that area, Left 1700 becomes 1500.
        x = Math.Min(x, screen.X + screen.Width - physicalWidth);

        var queue = App.MainWindow?.DispatcherQueue
            ?? throw new InvalidOperationException(
                "Main window dispatcher is not available.");

        if (queue.HasThreadAccess)
        {
            return await PickOnUiAsync(candidates, (int)x, (int)y, physicalWidth, physicalHeight, 
                cancellationToken);
        }


        // Asynchronous continuations keep the caller's code from running inline inside the
        // dispatcher callback.
        var tcs = new TaskCompletionSource<AccountRecord?>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        var enqueued = queue.TryEnqueue(
            DispatcherQueuePriority.Normal,
            async () =>
            {
                // The queued handler returns nothing to await, so results and exceptions,
                // including late cancellation, reach the caller only through tcs.
                try
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        tcs.TrySetResult(null);
                        return;
                    }

                    var picked = await PickOnUiAsync(candidates, (int)x, (int)y,
                        physicalWidth, physicalHeight, cancellationToken);
                    
                    tcs.TrySetResult(picked);
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            });

        // A rejected item would leave tcs pending forever, so this fails instead.
        if (!enqueued)
            throw new InvalidOperationException(
                "Dispatcher queue rejected account picker.");
        return await tcs.Task;
    }

    /// <summary>
    /// Runs on the UI thread; the token is checked only here, after which the window's
    /// CompletionSource alone decides the result.
    /// </summary>
    private static async Task<AccountRecord?> PickOnUiAsync(
        IReadOnlyList<AccountRecord> candidates, 
        int x, 
        int y, 
        int width, 
        int height, 
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var window = new AccountPickerWindow(candidates, width, height);
        window.Activate();
        window.PositionAt(new PointInt32(x, y));
        // Pulls the overlay to the front so keyboard input reaches it rather than the previously
        // focused app.
        SetForegroundWindow(WindowNative.GetWindowHandle(window));

        return await window.CompletionSource.Task;
    }

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern int GetDpiForWindow(nint hwnd);
}
