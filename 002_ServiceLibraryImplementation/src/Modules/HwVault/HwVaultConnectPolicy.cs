using ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow;

namespace ServiceLibrary.Implementation.Modules.HwVault;

/// <summary>
/// The live <see cref="IHwVaultConnectPolicy"/>: a thread-safe flag that is raised while the
/// OS session is locked and cleared when it unlocks.
/// </summary>
internal sealed class HwVaultConnectPolicy : IHwVaultConnectPolicy
{
    private readonly object _sync = new();
    private bool _isLockedSession;

    /// <summary>
    /// Returns the locked-session flag itself, so automatic connects are allowed only while the
    /// session is locked.
    /// </summary>
    public bool MayAttemptAutomaticConnect()
    {
        lock (_sync)
        {
            return _isLockedSession;
        }
    }

    public void SetLockedSession(bool isLocked)
    {
        // The lock keeps readers and the writer on other threads from seeing a stale flag.
        lock (_sync)
        {
            _isLockedSession = isLocked;
        }
    }
}
