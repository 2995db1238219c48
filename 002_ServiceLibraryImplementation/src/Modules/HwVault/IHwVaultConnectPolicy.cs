using ZALNELIO.FwUpdate;

namespace ServiceLibrary.Implementation.Modules.HwVault;

/// <summary>
/// Whether a proximity-driven background workflow may attempt a connection.
///
/// <para>
/// Consulted by the proximity unlock processor and the lock-report monitor —
/// never by a user-initiated connect: a tap on the gravity well means
/// "connect now", and only the firmware verification check still applies.
/// </para>
/// </summary>
interface IHwVaultConnectPolicy
{
    /// <summary>When <c>false</c>, an automatic connect is silently skipped.</summary>
    bool MayAttemptAutomaticConnect();

    /// <summary>
    /// Records the initial workstation lock state. Monitors raise the state-change
    /// events after subscribing, so startup never depends on their start order.
    /// </summary>
    void SetLockedSession(bool isLocked);
}
