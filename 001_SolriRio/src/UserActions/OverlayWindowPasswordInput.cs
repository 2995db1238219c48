/*
 * Collects a password for one account from an overlay window shown near the cached input field.
 * CollectAsync sizes the overlay from the main window's DPI and places it against the work area of
 * the display holding that field. It then builds the window on the main window's dispatcher
 * thread, running inline when already there and otherwise queueing the work and handing the result
 * back through a TaskCompletionSource. The value returned is whatever the overlay's
 * CompletionSource completes with.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SolriRio.Common.PasswordManager.Storage;
using SolriRio.Contracts.Services;
using SolriRio.Windows;
using Valvavan.ISM;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using WinRT.Interop;

namespace SolriRio.UserActions
{
    /// <summary>
    /// Collects a password for an account with the <see cref="PasswordInputOverlayWindow"/> overlay,
    /// placed under the cached input field. Returns <c>null</c> when the request is cancelled.
    /// </summary>
    public sealed class OverlayWindowPasswordInput : IPasswordInputProvider
    {
        #region Dependencies

        private readonly IInputCache _inputCache;
        private readonly IPasswordSuggestionGenerator _generator;

        #endregion

        #region Win32

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(nint hWnd);

        [DllImport("user32.dll")]
        private static extern int GetDpiForWindow(nint hwnd);

        #endregion

        public OverlayWindowPasswordInput(IInputCache inputCache, IPasswordSuggestionGenerator generator)
        {
            _inputCache = inputCache ?? throw new ArgumentNullException(nameof(inputCache));
            _generator = generator ?? throw new ArgumentNullException(nameof(generator));
        }

        public async Task<byte[]?> CollectAsync(AccountRecord account, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(account, nameof(account));

            if (cancellationToken.IsCancellationRequested)
                return null;

            // Scale is the main window's DPI over 96; at 144 DPI it is 1.5, giving a minimum width
            // of 420 and a height of 225 physical pixels.
            double scale = GetDpiForWindow(WindowNative.GetWindowHandle(App.MainWindow)) / 96.0;

            // Same placement as OverlayWindowAccountPicker, with a fixed height.
            var field = _inputCache.CachedField?.Current.BoundingRectangle;
            var work = (field is { } fb
                ? DisplayArea.GetFromPoint(new global::Windows.Graphics.PointInt32((int)fb.Left, (int)fb.Top), DisplayAreaFallback.Nearest)
                : DisplayArea.Primary).WorkArea;
            int width = (int)Math.Max(280 * scale, field?.Width ?? 0);
            int height = (int)(150 * scale);
            double x, y;
            if (field is { } f)
            {
                x = f.Left;
                y = f.Bottom + (int)(4 * scale);
                // The overlay goes above the field when its bottom would pass the work area's
                // bottom edge.
                if (y + height > work.Y + work.Height)
                    y = f.Top - height;
            }
            else
            {
                x = work.X + (work.Width - width) / 2.0;
                y = work.Y + work.Height * 0.4;
            }
            // Shifts the overlay left so its right edge stays inside the work area; with work X 0,
            // work width 1920 and overlay width 420, a field at left 1700 gives x = 1500.
            x = Math.Min(x, work.X + work.Width - width);

            var dq = App.MainWindow?.DispatcherQueue
                ?? throw new InvalidOperationException("Main window dispatcher is not available.");

            // The overlay window is created on the dispatcher's thread, so a caller already on it
            // runs the work directly instead of queueing it.
            if (dq.HasThreadAccess)
                return await CollectOnUiAsync(account, _generator, (int)x, (int)y, width, height, cancellationToken);

            // RunContinuationsAsynchronously keeps the awaiting caller from resuming inline on the
            // UI thread inside TrySetResult.
            var tcs = new TaskCompletionSource<byte[]?>(TaskCreationOptions.RunContinuationsAsynchronously);

            // The request may wait behind other queued work; only a request cancelled by the time
            // it runs is dropped.
            bool enqueued = dq.TryEnqueue(DispatcherQueuePriority.Normal, async () =>
            {
                // Any exception, including OperationCanceledException, is passed to the awaiting
                // caller through the task instead of being lost on the dispatcher.
                try
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        tcs.TrySetResult(null);
                        return;
                    }

                    var password = await CollectOnUiAsync(account, _generator, (int)x, (int)y, width, height, cancellationToken);
                    tcs.TrySetResult(password);
                }
                catch (Exception ex) { tcs.TrySetException(ex); }
            });

            if (!enqueued)
                throw new InvalidOperationException("Dispatcher queue rejected password input overlay.");

            return await tcs.Task;
        }

        private static async Task<byte[]?> CollectOnUiAsync(
            AccountRecord account,
            IPasswordSuggestionGenerator generator,
            int x,
            int y,
            int width,
            int height,
            CancellationToken cancellationToken)
        {
            // Unlike the early return in CollectAsync, cancellation here surfaces as
            // OperationCanceledException.
            cancellationToken.ThrowIfCancellationRequested();

            var window = new PasswordInputOverlayWindow(account, generator, width, height);
            window.Activate();
            window.PositionAt(new global::Windows.Graphics.PointInt32(x, y));
            // Brings the overlay to the foreground so it can take keyboard input.
            SetForegroundWindow(WindowNative.GetWindowHandle(window));

            // The token is not passed to the window, so the result depends only on how the overlay
            // completes its CompletionSource.
            return await window.CompletionSource.Task;
        }
    }
}
