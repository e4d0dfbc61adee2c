using System.Globalization;
using Avalonia.Data.Converters;

namespace DalveTro.Converters;

/// <summary>
/// True when the bound number is greater than the ConverterParameter, for example
/// <c>{Binding Bounds.Width, Converter={StaticResource GreaterThanConverter}, ConverterParameter=1110}</c>.
/// The parameter may be a number or a string (read with the invariant culture). A value or parameter
/// that is no number gives false.
/// </summary>
public class GreaterThanConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        TryGetDouble(value, out var number) && TryGetDouble(parameter, out var threshold) && number > threshold;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    private static bool TryGetDouble(object? value, out double result)
    {
        switch (value)
        {
            case null:
                result = 0;
                return false;
            case string text:
                return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
            case IConvertible convertible:
                try
                {
                    result = convertible.ToDouble(CultureInfo.InvariantCulture);
                    return !double.IsNaN(result);
                }
                catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
                {
                    result = 0;
                    return false;
                }
            default:
                result = 0;
                return false;
        }
    }
}
