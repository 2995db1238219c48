using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using System;

namespace SolriRio.Helpers.Converters
{
    /// <summary>
    /// The brush a password account's avatar gradient key names among the app's resources; none when
    /// the key names no brush.
    /// </summary>
    public sealed class PasswordManagerAvatarBrushConverter : IValueConverter
    {
        public object? Convert(object value, Type targetType, object parameter, string language)
            => value is string key && Application.Current.Resources.TryGetValue(key, out var brush) ? brush as Brush : null;

        public object ConvertBack(object value, Type targetType, object parameter, string language)
            => throw new NotSupportedException();
    }
}
