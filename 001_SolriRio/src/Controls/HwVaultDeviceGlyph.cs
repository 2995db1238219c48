namespace SolriRio.Controls
{
    /// <summary>
    /// Device-family glyphs, so a device shows the same icon wherever it appears.
    /// </summary>
    public static class HwVaultDeviceGlyph
    {
        /// <summary>Bluetooth — devices connected over BLE.</summary>
        public const string Bluetooth = "\uE702";

        /// <summary>Key — the USB dongle family.</summary>
        public const string Key = "\uE8D7";

        /// <summary>The glyph for the key itself, which follows the active transport mode.</summary>
        public static string ForKey(bool isDongleMode) => isDongleMode ? Key : Bluetooth;
    }
}
