/*
 * Puts plain text on the Windows clipboard, which is set through a dispatcher queue's thread.
 * Blank text is skipped with only a warning. On a thread with queue access the text is set
 * directly. From other threads the work is queued, and a TaskCompletionSource carries its success,
 * cancellation or exception back to the caller.
 */
using SolriRio.Contracts.Services;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Windows.ApplicationModel.DataTransfer;

namespace SolriRio.Services
{
    internal sealed class ClipboardService : IClipboardService
    {

        private ILogger<ClipboardService> _logger;

        public ClipboardService(ILogger<ClipboardService> logger)
        {
            _logger = logger;
        }

        public Task CopyPlainTextAsync(string text, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                _logger.LogWarning("Clipboard copy skipped because text was empty.");
                return Task.CompletedTask;
            }

            // Off the UI thread there is no queue for this thread, so the main window's is used.
            var dispatcherQueue = DispatcherQueue.GetForCurrentThread() ?? App.MainWindow!.DispatcherQueue;

            if (dispatcherQueue.HasThreadAccess)
            {
                // On this path a token that is already cancelled throws synchronously rather than
                // returning a cancelled task.
                cancellationToken.ThrowIfCancellationRequested();
                SetClipboardContent(text);
                return Task.CompletedTask;
            }

            // RunContinuationsAsynchronously keeps the caller's continuation from running inline
            // on the UI thread when the result is set.
            var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

            var enqueued = dispatcherQueue.TryEnqueue(() =>
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    SetClipboardContent(text);
                    tcs.TrySetResult();
                }
                catch (OperationCanceledException)
                {
                    tcs.TrySetCanceled(cancellationToken);
                }
                catch (Exception exception)
                {
                    tcs.TrySetException(exception);
                }
            });

            // TryEnqueue returns false when the work could not be queued; the caller then gets a
            // faulted task rather than an exception.
            if (!enqueued)
            {
                _logger.LogWarning("Failed to enqueue clipboard copy.");
                return Task.FromException(new InvalidOperationException("Failed to enqueue clipboard operation."));
            }

            // WaitAsync lets the caller stop waiting once cancelled, even if the queued work has
            // not run yet; that work checks the token again when it runs.
            return tcs.Task.WaitAsync(cancellationToken);
        }

        private static void SetClipboardContent(string text)
        {
            var dataPackage = new DataPackage();
            dataPackage.SetText(text);
            global::Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dataPackage);
        }
    }
}
