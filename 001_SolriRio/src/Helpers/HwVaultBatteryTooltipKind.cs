namespace SolriRio.Helpers
{
    /// <summary>
    /// Which tooltip line group the HW Vault battery icon / header should show.
    /// </summary>
    public enum HwVaultBatteryTooltipKind
    {
        /// <summary>
        /// Unknown is the default value, so an unset kind shows the unknown tooltip.
        /// </summary>
        Unknown,
        ChargeError,
        Charging,
        NeedsCharging,
        Percent,
    }
}
