namespace ZALNELIO.SDK.Client.Commands.Model.Device;

/// <summary>
/// Outcome of a GET_POWER_STATUS round trip.
/// <para>
/// External USB power is information, never a requirement for any secure-memory operation (spec §15.3, decision 38): a
/// device that cannot report it is <see cref="NotSupported" />, never a null temperature meaning "reported zero".
/// </para>
/// </summary>
public enum GetPowerStatusOutcome
{
    /// <summary>
    /// Only Reported carries readings; NotSupported means the device gave none, not that it
    /// reported zeros.
    /// </summary>
    Reported,
    NotSupported,
    Failed
}
