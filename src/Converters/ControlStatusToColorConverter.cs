using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using DalveTro.Models;

namespace DalveTro.Converters;

/// <summary>
/// The colour of a job row's start/stop icon (Semi palette, shade 5): Start → green,
/// Stop → red, Resume → blue. Null or another value gives the start colour.
/// </summary>
public class ControlStatusToColorConverter : IValueConverter
{
    public static readonly IImmutableSolidColorBrush StartBrush = new ImmutableSolidColorBrush(Color.Parse("#3BB346"));
    public static readonly IImmutableSolidColorBrush StopBrush = new ImmutableSolidColorBrush(Color.Parse("#F93920"));
    public static readonly IImmutableSolidColorBrush ResumeBrush = new ImmutableSolidColorBrush(Color.Parse("#0077FA"));

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        ControlStatus.Stop => StopBrush,
        ControlStatus.Resume => ResumeBrush,
        _ => StartBrush,
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
