/*
 * Holds immutable PIN-state snapshots and the event arguments that carry the previous and current
 * values of auth and connection state.
 */
using ZALNELIO.SDK.Client.Auth;

namespace ZALNELIO.SDK.Client.Device;

/// <summary>A snapshot of a device's PIN state.</summary>
public sealed record HwVaultAuth(AuthState Auth);

/// <summary>
/// Carries both snapshots, so handlers can compare them without keeping their own copy.
/// </summary>
public sealed class HwVaultAuthStateChangedEventArgs(HwVaultAuth previous, HwVaultAuth current) : EventArgs
{
    public HwVaultAuth Previous { get; } = previous;

    public HwVaultAuth Current { get; } = current;
}

public sealed class HwVaultConnectionStateChangedEventArgs(bool wasConnected, bool isConnected) : EventArgs
{
    public bool WasConnected { get; } = wasConnected;

    public bool IsConnected { get; } = isConnected;
}
