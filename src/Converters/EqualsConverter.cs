using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace DalveTro.Converters;

/// <summary>
/// True when the bound value's text equals the parameter (a radio button per choice, e.g.
/// ConverterParameter=Local); checking the button writes the parameter back, unchecking writes nothing.
/// </summary>
public class EqualsConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        string.Equals(value?.ToString(), parameter?.ToString(), StringComparison.Ordinal);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? parameter : BindingOperations.DoNothing;
}
