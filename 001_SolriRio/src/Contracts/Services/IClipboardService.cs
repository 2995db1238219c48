/*
 * Contract for copying plain text, with optional cancellation.
 */
namespace SolriRio.Contracts.Services;

public interface IClipboardService
{
    Task CopyPlainTextAsync(string text, CancellationToken cancellationToken = default);
}
