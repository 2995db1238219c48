namespace ServiceLibrary.Implementation.Modules.HwVault;

/// <summary>
/// Vaults whose advertisements must not start an automatic connect. <see cref="Ignore"/> holds a vault
/// while it stays near: each <see cref="Touch"/> (a sample within lock range) keeps it, and it lapses
/// once the vault has not been touched for <see cref="LeaveTimeout"/>, i.e. it left. <see cref="IgnoreUntilCleared"/>
/// holds a vault until <see cref="Remove"/> or <see cref="Clear"/>.
/// </summary>
internal sealed class AdvertisementIgnoreList
{
    public static readonly TimeSpan LeaveTimeout = TimeSpan.FromSeconds(10);

    private readonly TimeProvider _timeProvider;
    private readonly object _lock = new();
    private readonly Dictionary<string, DateTimeOffset> _nearby = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _untilCleared = new(StringComparer.OrdinalIgnoreCase);

    public AdvertisementIgnoreList(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
    }

    public void Ignore(string vaultId)
    {
        lock (_lock) _nearby[vaultId] = _timeProvider.GetUtcNow();
    }

    public void IgnoreUntilCleared(string vaultId)
    {
        lock (_lock) _untilCleared.Add(vaultId);
    }

    /// <summary>
    /// The vault was seen within lock range: an <see cref="Ignore"/> on it keeps holding.
    /// </summary>
    public void Touch(string vaultId)
    {
        lock (_lock)
        {
            if (IsNearbyLocked(vaultId))
                _nearby[vaultId] = _timeProvider.GetUtcNow();
        }
    }

    public bool IsIgnored(string vaultId)
    {
        lock (_lock) return _untilCleared.Contains(vaultId) || IsNearbyLocked(vaultId);
    }

    public bool IsIgnoredUntilCleared(string vaultId)
    {
        lock (_lock) return _untilCleared.Contains(vaultId);
    }

    /// <summary>
    /// Lifts an <see cref="Ignore"/> on the vault; true when one was holding.
    /// </summary>
    public bool RemoveActivitySuppression(string vaultId)
    {
        lock (_lock)
        {
            bool held = IsNearbyLocked(vaultId);
            _nearby.Remove(vaultId);
            return held;
        }
    }

    public void Remove(string vaultId)
    {
        lock (_lock)
        {
            _nearby.Remove(vaultId);
            _untilCleared.Remove(vaultId);
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _nearby.Clear();
            _untilCleared.Clear();
        }
    }

    private bool IsNearbyLocked(string vaultId)
    {
        if (!_nearby.TryGetValue(vaultId, out var touched))
            return false;
        if (_timeProvider.GetUtcNow() - touched < LeaveTimeout)
            return true;
        _nearby.Remove(vaultId);
        return false;
    }
}
