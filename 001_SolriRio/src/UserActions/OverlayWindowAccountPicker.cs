using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SolriRio.Common.PasswordManager.Storage;
using SolriRio.Windows;
using Valvavan.ISM;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using WinRT.Interop;

namespace SolriRio.UserActions
{
    /// <summary>
    /// Picks an account with the <see cref="AccountPickerWindow"/> overlay, placed under the cached
    /// input field. Returns <c>null</c> when the request is cancelled or there are no candidates.
    /// </summary>
    public sealed class OverlayWindowAccountPicker : IAccountPicker
    {
        #region Dependencies

        private readonly IInputCache _inputCache;

        #endregion

        #region Win32

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(nint hWnd);

        [DllImport("user32.dll")]
        private static extern int GetDpiForWindow(nint hwnd);

        #endregion

        public OverlayWindowAccountPicker(IInputCache inputCache)
        {
            _inputCache = inputCache ?? throw new ArgumentNullException(nameof(inputCache));
        }

        public async Task<AccountRecord?> PickAsync(
            IReadOnlyList<AccountRecord> candidates,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(candidates, nameof(candidates));

            if (cancellationToken.IsCancellationRequested)
                return null;

            if (candidates.Count == 0)
                return null;

            // GetDpiForWindow returns 96 at 100% scaling, so scale is 1.0 there and 1.5 at 144
            // DPI; every size below is in 96-DPI units multiplied by it.
            double scale = GetDpiForWindow(WindowNative.GetWindowHandle(App.MainWindow)) / 96.0;

            // At least 280 wide or as wide as the cached field; the height grows with the number
            // of candidates, clamped between a minimum and a maximum.
            var field = _inputCache.CachedField?.Current.BoundingRectangle;
            var work = (field is { } fb
                ? DisplayArea.GetFromPoint(new global::Windows.Graphics.PointInt32((int)fb.Left, (int)fb.Top), DisplayAreaFallback.Nearest)
                : DisplayArea.Primary).WorkArea;
            int width = (int)Math.Max(280 * scale, field?.Width ?? 0);
            // Example at scale 1: 3 candidates give 3 * 67 + 59 = 260; 1 candidate gives 126; 6 or
            // more reach the 394 cap, and the 80 floor is never hit while the count is at least
            // one.
            int height = Math.Clamp((int)((candidates.Count * 67 + 59) * scale),
                (int)(80 * scale), (int)(394 * scale));

            // Under the field it was opened in, flipped above when it does not fit, centred as
            // the fallback.
            double x, y;
            if (field is { } f)
            {
                x = f.Left;
                y = f.Bottom + (int)(4 * scale);
                // Only the bottom edge of the work area is checked; a flipped overlay above a
                // field near the top is not moved back down.
                if (y + height > work.Y + work.Height)
                    y = f.Top - height;
            }
            else
            {
                x = work.X + (work.Width - width) / 2.0;
                y = work.Y + work.Height * 0.4;
            }
            // Keeps the right edge inside the work area; the left edge is not clamped, so a field
            // wider than the work area can push x left of it.
            x = Math.Min(x, work.X + work.Width - width);

            var dq = App.MainWindow?.DispatcherQueue
                ?? throw new InvalidOperationException("Main window dispatcher is not available.");

            // Already on the UI thread: the window is created directly, since queuing and then
            // awaiting that queued work here could block the thread it needs.
            if (dq.HasThreadAccess)
                return await PickOnUiAsync(candidates, (int)x, (int)y, width, height, cancellationToken);

            // RunContinuationsAsynchronously keeps the caller's continuation from running inline
            // on the UI thread when the overlay completes the source.
            var tcs = new TaskCompletionSource<AccountRecord?>(TaskCreationOptions.RunContinuationsAsynchronously);

            // The request may wait behind other queued work; only a request cancelled by the time
            // it runs is dropped.
            bool enqueued = dq.TryEnqueue(DispatcherQueuePriority.Normal, async () =>
            {
                try
                {
                    // The token is checked again because time can pass between queuing and
                    // running.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        tcs.TrySetResult(null);
                        return;
                    }

                    var selected = await PickOnUiAsync(candidates, (int)x, (int)y, width, height, cancellationToken);
                    tcs.TrySetResult(selected);
                }
                catch (Exception ex) { tcs.TrySetException(ex); }
            });

            if (!enqueued)
                throw new InvalidOperationException("Dispatcher queue rejected account picker.");

            return await tcs.Task;
        }

        private static async Task<AccountRecord?> PickOnUiAsync(
            IReadOnlyList<AccountRecord> candidates,
            int x,
            int y,
            int width,
            int height,
            CancellationToken cancellationToken)
        {
            // Throws rather than returning null; PickAsync passes it on to the caller, unlike the
            // null returned by the checks before queuing.
            cancellationToken.ThrowIfCancellationRequested();

            var window = new AccountPickerWindow(candidates, width, height);
            // Activated before being positioned, then pushed to the foreground so keystrokes go to
            // the overlay and not to the target window.
            window.Activate();
            window.PositionAt(new global::Windows.Graphics.PointInt32(x, y));
            SetForegroundWindow(WindowNative.GetWindowHandle(window));

            // The token is not watched after this point; only the window's own completion ends the
            // wait.
            return await window.CompletionSource.Task;
        }
    }
}
