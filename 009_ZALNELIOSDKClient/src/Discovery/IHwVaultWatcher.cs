namespace ZALNELIO.SDK.Client.Discovery;

/// <summary>
/// Reports paired vaults coming and going. Raises AvailabilityChanged only between Start and Stop.
/// </summary>
public interface IHwVaultWatcher : IDisposable
{
    event EventHandler<HwVaultAvailabilityChangedEventArgs>? AvailabilityChanged;

    /// <summary>Raised once the vaults already paired at Start have all been reported.</summary>
    event EventHandler? InitialEnumerationCompleted;

    void Start();

    void Stop();
}
