/*
 * Picks a foreground brush for a vault battery reading: a low reading gets the warning brush
 * resource and any other reading gets the primary text brush, falling back to gray when no usable
 * brush is found.
 */
using SolriRio.Common.PubSubMessages.HwVault;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using System;

namespace SolriRio.Helpers.Converters
{
    /// <summary>
    /// Converts a vault battery state to a foreground brush.
    /// The low battery check is done by <see cref="HwVaultBatteryThresholds"/>.
    /// </summary>
    public sealed class BatteryStateToForegroundConverter : IValueConverter
    {
        private const string WARNING_KEY = "BatteryLowBrush";
        private const string DEFAULT_KEY = "TextFillColorPrimaryBrush";

        public object Convert(object value, Type targetType, object parameter, string language)
        {
            // The as-cast turns any value that is not an HwVaultBatteryDto into null, so IsLow's
            // handling of null decides the key.
            string resourceKey = HwVaultBatteryThresholds.IsLow(value as HwVaultBatteryDto) ? WARNING_KEY : DEFAULT_KEY;

            if (Application.Current.Resources.TryGetValue(resourceKey, out object resource) &&
                resource is Brush themeBrush)
            {
                return themeBrush;
            }

            // Reached when the chosen key is missing or holds no Brush, so a missing warning brush
            // shows as normal text.
            if (Application.Current.Resources.TryGetValue(DEFAULT_KEY, out object defaultResource) &&
                defaultResource is Brush defaultBrush)
            {
                return defaultBrush;
            }

            return new SolidColorBrush(Colors.Gray);
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            // Conversion is one-way, so a TwoWay binding would throw here.
            throw new NotSupportedException();
        }
    }
}
