using Valvavan.ARM;

namespace SolriRio.Contracts.Services;

public interface IOpenWindowBindingSuggestionRefresher
{
    /// <summary>
    /// Lists the apps and websites of the open windows, leaving out those already bound.
    /// </summary>
    Task<BindingSuggestionRefreshOutcome> TryRefreshAsync(
        IReadOnlyCollection<AppInfo> excludeApps,
        IReadOnlyCollection<AppInfo> excludeUrls);
}

/// <summary>
/// Succeeded false with SkippedDueToConcurrentRefresh: another refresh was running, so this one did nothing.
/// </summary>
public sealed record BindingSuggestionRefreshOutcome(
    bool Succeeded,
    bool SkippedDueToConcurrentRefresh,
    IReadOnlyList<AppInfo> NewApps,
    IReadOnlyList<AppInfo> NewUrls);
