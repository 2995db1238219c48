namespace ZALNELIO.SDK.Client.Commands.Model.Pin
{
    /// <summary>
    /// Sidecar on a <c>ControlException</c> for the wrong-PIN / wrong-PUK
    /// outcome: how many wrong attempts are left, so a UI can render
    /// "X attempts remaining" without parsing the response itself.
    /// </summary>
    public readonly struct PinFailureInfo
    {
        /// <summary>
        /// Wrong attempts remaining in the current authentication session,
        /// reported by the device (HKR.md §3.2).
        /// </summary>
        public byte RemainingSession { get; init; }

        /// <summary>
        /// Wrong attempts remaining for the lifetime ceiling
        /// (HKR.md §3.2).
        /// </summary>
        public byte RemainingTotal { get; init; }
    }
}
