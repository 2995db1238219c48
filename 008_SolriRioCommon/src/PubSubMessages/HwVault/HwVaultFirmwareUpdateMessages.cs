using SolriRio.Common.HwVault;

namespace SolriRio.Common.PubSubMessages.HwVault
{
    /// <summary>
    /// Event name: <c>HwVault.FirmwareUpdateStarted</c>. A manual update began; the UI shows its progress view.
    /// </summary>
    public sealed class HwVaultFirmwareUpdateStartedMessage
    {
        /// <summary>
        /// Marks the start of a manual update; the progress, reconnected, installing and completed
        /// messages that follow carry the same HwVaultId for the UI to match.
        /// </summary>
        public HwVaultFirmwareUpdateStartedMessage(string hwVaultId, HwVaultFirmwareUpdateTransport transport)
        {
            HwVaultId = hwVaultId;
            Transport = transport;
        }

        public string HwVaultId { get; }

        public HwVaultFirmwareUpdateTransport Transport { get; }
    }

    /// <summary>Event name: <c>HwVault.FirmwareUpdateInstalling</c>. The data is flashed; the device is now installing and another restart follows.</summary>
    public sealed class HwVaultFirmwareUpdateInstallingMessage
    {
        /// <summary>
        /// Sent once the data is flashed; the device is now installing and will restart again, so a
        /// disconnect after this is expected.
        /// </summary>
        public HwVaultFirmwareUpdateInstallingMessage(string hwVaultId)
        {
            HwVaultId = hwVaultId;
        }

        public string HwVaultId { get; }
    }

    /// <summary>Event name: <c>HwVault.FirmwareUpdateProgress</c>. Transfer progress percentage.</summary>
    public sealed class HwVaultFirmwareUpdateProgressMessage
    {
        /// <summary>
        /// Percent is passed through unchecked; no range is enforced here, so receivers should
        /// clamp it before display.
        /// </summary>
        public HwVaultFirmwareUpdateProgressMessage(string hwVaultId, double percent)
        {
            HwVaultId = hwVaultId;
            Percent = percent;
        }

        public string HwVaultId { get; }

        public double Percent { get; }
    }

    /// <summary>
    /// Event name: <c>HwVault.FirmwareUpdateReconnected</c>. The device restarted (reconnected) after the data was
    /// flashed; <see cref="Restored"/> tells whether the vault was restored.
    /// </summary>
    public sealed class HwVaultFirmwareUpdateReconnectedMessage
    {
        /// <summary>
        /// Restored false means the device came back after the restart but the vault was not
        /// restored.
        /// </summary>
        public HwVaultFirmwareUpdateReconnectedMessage(string hwVaultId, bool restored)
        {
            HwVaultId = hwVaultId;
            Restored = restored;
        }

        public string HwVaultId { get; }

        public bool Restored { get; }
    }

    /// <summary>
    /// Event name: <c>HwVault.FirmwareUpdateCompleted</c>. The update reached a terminal outcome.
    /// </summary>
    public sealed class HwVaultFirmwareUpdateCompletedMessage
    {
        /// <summary>
        /// The terminal event of an update. RunningVersion and Message may both be null, and
        /// Message is free text with no format rules here.
        /// </summary>
        public HwVaultFirmwareUpdateCompletedMessage(string hwVaultId, HwVaultFirmwareUpdateOutcome outcome, string? runningVersion, string? message)
        {
            HwVaultId = hwVaultId;
            Outcome = outcome;
            RunningVersion = runningVersion;
            Message = message;
        }

        public string HwVaultId { get; }

        public HwVaultFirmwareUpdateOutcome Outcome { get; }

        /// <summary>The firmware the vault runs now; null when unknown.</summary>
        public string? RunningVersion { get; }

        public string? Message { get; }
    }
}
