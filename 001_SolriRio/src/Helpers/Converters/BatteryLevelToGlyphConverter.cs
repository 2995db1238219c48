using SolriRio.Common.PubSubMessages.HwVault;
using Microsoft.UI.Xaml.Data;
using System;

namespace SolriRio.Helpers.Converters
{
    /// <summary>
    /// Converts a vault battery state to the Segoe Fluent Icons battery glyph of its level, in
    /// tenths (Battery0..Battery9, Battery10 when full).
    /// </summary>
    public sealed class BatteryLevelToGlyphConverter : IValueConverter
    {
        private const char BATTERY_0 = '\uE850';
        private const char BATTERY_10 = '\uE83F';

        public object Convert(object value, Type targetType, object parameter, string language)
        {
            // A state without a percentage shows the empty glyph.
            int percent = Math.Clamp((value as HwVaultBatteryDto)?.Percent ?? 0, 0, 100);
            return (percent == 100 ? BATTERY_10 : (char)(BATTERY_0 + percent / 10)).ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
            => throw new NotSupportedException();
    }
}
