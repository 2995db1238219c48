/*
 * Describes whether a hardware-vault firmware update may begin and over which transport. CanStart
 * is true only when Blocker is None; Over builds a startable plan for the given transport, while
 * Blocked records the reason and fills Transport with Usb.
 */
namespace SolriRio.Common.HwVault
{
    /// <summary>
    /// Combines transport capabilities with the firmware replace gate.
    /// </summary>
    public sealed class HwVaultFirmwareUpdatePlan
    {
        public HwVaultFirmwareUpdateTransport Transport { get; }

        public HwVaultFirmwareUpdateBlocker Blocker { get; }

        public bool CanStart => Blocker == HwVaultFirmwareUpdateBlocker.None;

        public HwVaultFirmwareUpdatePlan(HwVaultFirmwareUpdateTransport transport, HwVaultFirmwareUpdateBlocker blocker)
        {
            Transport = transport;
            Blocker = blocker;
        }

        public static HwVaultFirmwareUpdatePlan Over(HwVaultFirmwareUpdateTransport transport) =>
            new(transport, HwVaultFirmwareUpdateBlocker.None);

        public static HwVaultFirmwareUpdatePlan Blocked(HwVaultFirmwareUpdateBlocker blocker) =>
            new(HwVaultFirmwareUpdateTransport.Usb, blocker);
    }
}
