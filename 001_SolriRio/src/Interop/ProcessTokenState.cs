namespace SolriRio.Interop;

/// <summary>
/// Snapshot of a process token's integrity level, UIAccess flag and elevation flag.
/// </summary>
public readonly record struct ProcessTokenState(
    uint IntegrityLevel,
    bool HasUiAccess,
    bool IsElevated);
