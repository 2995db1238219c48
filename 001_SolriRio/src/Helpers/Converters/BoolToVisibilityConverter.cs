using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using System;

namespace SolriRio.Helpers.Converters
{
    /// <summary>
    /// Shows an element for true and collapses it for false; inverted, the other way round.
    /// </summary>
    public sealed class BoolToVisibilityConverter : IValueConverter
    {
        public bool IsInverted { get; set; }

        public object Convert(object value, Type targetType, object parameter, string language)
            => value is true != IsInverted ? Visibility.Visible : Visibility.Collapsed;

        public object ConvertBack(object value, Type targetType, object parameter, string language)
            => value is Visibility.Visible != IsInverted;
    }
}
