/*
 * Shows a password entry overlay beside the cached input field and returns its bytes, or null.
 * Width follows DPI and the field's width, height is a fixed 150 logical pixels, and placement is
 * under the field, above it on overflow, or centered on the primary work area. The window gets the
 * account and suggestion generator and is built on the main window's dispatcher thread, directly
 * or via a queued item bridged by a TaskCompletionSource.
 */
using System;
using SolriRio.Common.PasswordManager.Storage;
using SolriRio.Contracts.Services;
using SolriRio.Windows;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Windows.Graphics;
using System.Threading;
using System.Windows;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using WinRT.Interop;
using Valvavan.ISM;


namespace SolriRio.Hotkeys;

public sealed class OverlayWindowPasswordInput : IHotkeyPasswordInputProvider
{
    private readonly IInputCache _inputCache;
    /// <summary>
    /// Passed through to the overlay window; this class never calls it itself.
    /// </summary>
    private readonly IPasswordSuggestionGenerator _generator;

    public OverlayWindowPasswordInput(
        IInputCache inputCache,
        IPasswordSuggestionGenerator generator)
    {
        _inputCache = inputCache ?? throw new ArgumentNullException(nameof(inputCache));
        _generator = generator ?? throw new ArgumentNullException(nameof(generator));
    }

    public async Task<byte[]?> CollectAsync(
        AccountRecord account,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(account, nameof(account));

        // Cancellation before any work returns null.
        if (cancellationToken.IsCancellationRequested)
            return null;

        // Scale factor, e.g. 120 DPI gives 1.25.
        var dpi = GetDpiForWindow(WindowNative.GetWindowHandle(
            App.MainWindow!)) / 96.0;

        // Window position
        var elementBounds = _inputCache.CachedField?.Current.BoundingRectangle;
        // Uses the work area of the display holding the field's top-left corner, or the nearest
        // one; the primary area is used when no field is cached.
        var screen = elementBounds is not null
            ? DisplayArea.GetFromPoint(
                new PointInt32((int)elementBounds.Value.Left, (int)elementBounds.Value.Top),
                DisplayAreaFallback.Nearest).WorkArea
            : DisplayArea.Primary.WorkArea;

        // At scale 1.25 this is 350, widened to the field's width when that is larger.
        var physicalWidth = (int)(280.0 * dpi);
        if (elementBounds is not null)
            physicalWidth = Math.Max(physicalWidth,
                (int)elementBounds.Value.Width);

        // Fixed height with no clamp: 150 logical becomes 187 at scale 1.25.
        var logicalContentHeight = 150.0;
        var physicalHeight = (int)(logicalContentHeight * dpi);

        double x;
        double y;

        if (elementBounds is not null)
        {
            var bounds = elementBounds.Value;

            x = bounds.Left;
            // The window opens 4 logical pixels below the field (5 at 1.25) and is flipped above
            // it when its bottom would cross the work area's bottom.
            y = bounds.Bottom + (int)(4.0 * dpi);

            if (y + physicalHeight > screen.Y + screen.Height)
            {
                y = bounds.Top - physicalHeight;
            }

        }
        else
        {
            // Centered and 40% down the work area.
            x = screen.X + (screen.Width - physicalWidth) / 2.0;
            y = screen.Y + screen.Height * 0.4;
        }

        // Only the right edge is clamped: on a 1920-wide area at X 0 with width 350, Left 1800
        // becomes 1570.
        x = Math.Min(x, screen.X + screen.Width - physicalWidth);

        var queue = App.MainWindow?.DispatcherQueue
            ?? throw new InvalidOperationException(
                "Main window dispatcher is not available.");

        // When already on the UI thread, the window opens without queueing.
        if (queue.HasThreadAccess)
        {
            return await CollectOnUiAsync(account, _generator, (int)x, (int)y, 
                physicalWidth, physicalHeight, cancellationToken);
        }

        // Asynchronous continuations stop the awaiting caller from running inline inside the
        // dispatcher callback.
        var tcs = new TaskCompletionSource<byte[]?>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        var enqueued = queue.TryEnqueue(
            DispatcherQueuePriority.Normal,
            async () =>
            {
                // The dispatcher handler can't be awaited, so every outcome goes through tcs,
                // including an OperationCanceledException from CollectOnUiAsync.
                try
                {
                    // Cancellation arriving before the queued item runs gives null, not an
                    // exception.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        tcs.TrySetResult(null);
                        return;
                    }

                    var picked = await CollectOnUiAsync(
                        account,
                        _generator,
                        (int)x,
                        (int)y,
                        physicalWidth,
                        physicalHeight,
                        cancellationToken);

                    tcs.TrySetResult(picked);
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            });

        // Without this check, tcs would never complete.
        if (!enqueued)
            throw new InvalidOperationException(
                "Dispatcher queue rejected password input overlay.");
        return await tcs.Task;
    }

    /// <summary>
    /// It is static, so the generator arrives as a parameter; the token is checked once, then the
    /// window's CompletionSource alone supplies the bytes or null.
    /// </summary>
    private static async Task<byte[]?> CollectOnUiAsync(
        AccountRecord account,
        IPasswordSuggestionGenerator generator,
        int x,
        int y,
        int width,
        int height,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var window = new PasswordInputOverlayWindow(account, generator, width, height);
        window.Activate();
        window.PositionAt(new PointInt32(x, y));
        // Brings the overlay to the foreground so typing goes to it rather than the app that had
        // focus.
        SetForegroundWindow(WindowNative.GetWindowHandle(window));

        return await window.CompletionSource.Task;
    }

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern int GetDpiForWindow(nint hwnd);
}
