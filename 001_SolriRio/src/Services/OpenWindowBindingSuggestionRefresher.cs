/*
 * Lists the windows open now through ARM's AppInfoFactory and splits them into program and website
 * suggestions. Entries already in the exclusion lists and duplicates are dropped, both judged by
 * AppInfoComparer. A failure while listing is logged and gives an empty, unsuccessful outcome.
 */
using Microsoft.Extensions.Logging;
using SolriRio.Contracts.Services;
using Valvavan.ARM;

namespace SolriRio.Services;

/// <summary>
/// Suggests the open windows' programs (and websites, where ARM knows a window's page address) as
/// bindings. One refresh runs at a time; a call during a refresh is skipped.
/// </summary>
public sealed class OpenWindowBindingSuggestionRefresher : IOpenWindowBindingSuggestionRefresher
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly AppInfoComparer _comparer = new();
    private readonly ILogger<OpenWindowBindingSuggestionRefresher> _logger;

    public OpenWindowBindingSuggestionRefresher(ILogger<OpenWindowBindingSuggestionRefresher> logger)
    {
        _logger = logger;
    }

    public async Task<BindingSuggestionRefreshOutcome> TryRefreshAsync(
        IReadOnlyCollection<AppInfo> excludeApps,
        IReadOnlyCollection<AppInfo> excludeUrls)
    {
        // A zero timeout returns false at once if another refresh holds the gate, so an
        // overlapping call gets the skipped flag instead of waiting.
        if (!await _gate.WaitAsync(0))
            return new BindingSuggestionRefreshOutcome(false, true, [], []);
        try
        {
            IReadOnlyList<AppInfo> open = await AppInfoFactory.GetOpenWindowsAppInfoAsync();
            var apps = new List<AppInfo>();
            var urls = new List<AppInfo>();
            foreach (var info in open)
            {
                // An entry with a Domain counts as a website and every other entry as a program.
                bool isUrl = !string.IsNullOrEmpty(info.Domain);
                var target = isUrl ? urls : apps;
                // Duplicates are checked only within the entry's own list, so two windows of one
                // program give one suggestion.
                if (!(isUrl ? excludeUrls : excludeApps).Contains(info, _comparer) && !target.Contains(info, _comparer))
                    target.Add(info);
            }
            return new BindingSuggestionRefreshOutcome(true, false, apps, urls);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Listing the open windows for binding suggestions failed.");
            return new BindingSuggestionRefreshOutcome(false, false, [], []);
        }
        finally
        {
            // Released in finally, so a failed listing never leaves later refreshes skipped.
            _gate.Release();
        }
    }
}
