using System;
using System.Buffers.Binary;

namespace ZALNELIO.SDK.Client.Commands.Model.Device;

/// <summary>
/// Battery state of the device (<c>HKR.md</c> §3.6). Wire format is
/// 2 bytes <c>[flags:u8][percent:u8]</c>.
/// </summary>
/// <remarks>
/// <para>
/// <c>flags</c> bit 0 = VBUS present, bit 1 = charging, bit 2 = charge
/// complete, bit 3 = charge error, bit 4 = percent valid.
/// </para>
/// <para>
/// <c>percent</c> is only surfaced when the percent-valid flag is set;
/// otherwise <see cref="Percent"/> is <c>null</c>.
/// </para>
/// </remarks>
public readonly record struct PowerState : IEquatable<PowerState>
{
    /// <summary>Wire size of a power-state payload in bytes.</summary>
    public const int Size = 2;

    /// <summary>
    /// Bit 0 of <see cref="Flags"/>: an external source (USB host or wall
    /// adapter) is providing power (<c>HKR.md</c> §3.6).
    /// </summary>
    private const byte VbusPresentFlag = 0x01;

    /// <summary>
    /// Bit 1 of <see cref="Flags"/>: the charger is actively charging the
    /// battery (<c>HKR.md</c> §3.6).
    /// </summary>
    private const byte ChargingFlag = 0x02;

    /// <summary>
    /// Bit 2 of <see cref="Flags"/>: charge termination reached
    /// (<c>HKR.md</c> §3.6).
    /// </summary>
    private const byte ChargeCompleteFlag = 0x04;

    /// <summary>
    /// Bit 3 of <see cref="Flags"/>: charge fault (<c>HKR.md</c> §3.6).
    /// </summary>
    private const byte ChargeErrorFlag = 0x08;

    /// <summary>
    /// Bit 4 of <see cref="Flags"/>: when set, the <c>percent</c> wire byte
    /// holds a valid state-of-charge (<c>HKR.md</c> §3.6).
    /// </summary>
    private const byte PercentValidFlag = 0x10;

    /// <summary>
    /// Initializes a new instance of the <see cref="PowerState"/> struct.
    /// </summary>
    /// <param name="flags">Wire power/charge flags byte.</param>
    /// <param name="percent">Wire percent byte; <c>null</c> when the validity
    /// flag is clear.</param>
    private PowerState(byte flags, int? percent)
    {
        // Flags keeps every bit, including undefined bits 5 to 7, so Flags can carry more than the
        // named properties expose.
        Flags = flags;
        // The constructor is private, so FromBytes is the only way to create a PowerState. This
        // keeps Percent null exactly when bit 4 is clear, except for default(PowerState), where
        // both are empty.
        Percent = percent;
    }

    /// <summary>Gets the raw <c>flags</c> wire value (<c>HKR.md</c>
    /// §3.6).</summary>
    public byte Flags { get; }

    /// <summary>
    /// Gets the state-of-charge in percent, or
    /// <c>null</c> when <see cref="PercentValid"/> is <c>false</c>
    /// (<c>HKR.md</c> §3.6).
    /// </summary>
    public int? Percent { get; }

    /// <summary>Gets whether an external source (USB host or wall
    /// adapter) is providing power.</summary>
    public bool VbusPresent => (Flags & VbusPresentFlag) != 0;

    /// <summary>Gets whether the charger is actively charging the
    /// battery.</summary>
    public bool Charging => (Flags & ChargingFlag) != 0;

    /// <summary>Gets whether charge termination was reached.</summary>
    public bool ChargeComplete => (Flags & ChargeCompleteFlag) != 0;

    /// <summary>Gets whether the charger reported a fault.</summary>
    public bool ChargeError => (Flags & ChargeErrorFlag) != 0;

    /// <summary>Gets whether <see cref="Percent"/> holds a valid
    /// reading.</summary>
    public bool PercentValid => (Flags & PercentValidFlag) != 0;

    /// <summary>
    /// Parses the two wire bytes into a <see cref="PowerState"/>.
    /// </summary>
    /// <param name="flags">Wire power/charge flags byte.</param>
    /// <param name="percent">Wire percent byte.</param>
    /// <returns>Parsed power state.</returns>
    public static PowerState FromBytes(byte flags, byte percent)
    {
        // Percent is not range-checked. Example: flags 0x10 with percent 0xFF gives 255, while
        // flags 0x00 with any percent gives null. The byte widens to int? only when bit 4 is set.
        return new PowerState(flags, (flags & PercentValidFlag) != 0 ? percent : null);
    }
}
