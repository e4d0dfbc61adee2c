using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace DalveTro.Converters;

/// <summary>
/// The hover background of the open menu: the accent brush's colour at the opacity of the list's
/// low colour (values: that colour, then the accent brush).
/// </summary>
public class AccentToPressedFadedConverter : IMultiValueConverter
{
    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        var low = values.Count > 0 && values[0] is Color color ? color : Colors.Transparent;
        var accent = values.Count > 1 && values[1] is ISolidColorBrush brush ? brush.Color : low;
        return new SolidColorBrush(Color.FromArgb(low.A, accent.R, accent.G, accent.B));
    }
}
