using System.Globalization;
using Avalonia.Data.Converters;

namespace DalveTro.Converters;

/// <summary>
/// True (an error) when a non-empty text's length is outside the parameter's range, written
/// "min-max" or a single length ("4"); empty text and a missing parameter are no error.
/// </summary>
public class StringLengthToErrorConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var text = value?.ToString();
        var range = parameter?.ToString()?.Split('-');
        if (string.IsNullOrEmpty(text) || range is null || !int.TryParse(range[0], out var min)) return false;
        var max = range.Length > 1 && int.TryParse(range[1], out var upper) ? upper : min;
        return text.Length < min || text.Length > max;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
