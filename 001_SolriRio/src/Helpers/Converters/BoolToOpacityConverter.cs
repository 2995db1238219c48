using Microsoft.UI.Xaml.Data;
using System;

namespace SolriRio.Helpers.Converters
{
    /// <summary>
    /// Full opacity for true and none for false, so an element fades without changing the layout;
    /// inverted, the other way round.
    /// </summary>
    public sealed class BoolToOpacityConverter : IValueConverter
    {
        public bool IsInverted { get; set; }

        public object Convert(object value, Type targetType, object parameter, string language)
            => value is true != IsInverted ? 1.0 : 0.0;

        public object ConvertBack(object value, Type targetType, object parameter, string language)
            => throw new NotSupportedException();
    }
}
