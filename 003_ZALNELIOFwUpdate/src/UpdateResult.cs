/*
 * Reports an update's outcome: the running version, confirmation state and whether the swap
 * happened.
 */
namespace ZALNELIO.FwUpdate;

/// <summary>
/// RunningVersion is "?" when the device reports no version.
/// </summary>
public sealed record UpdateResult(string RunningVersion, bool Confirmed, bool Swapped);
