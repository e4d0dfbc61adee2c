using System.Globalization;
using Avalonia.Data.Converters;
using DalveTro.Models;

namespace DalveTro.Converters;

/// <summary>
/// True when the value is <see cref="JobStatus.Completed"/> (the uploader shows a row's delete
/// button then, and its start/stop buttons otherwise). Anything else, null included, gives false.
/// </summary>
public class JobStatusCompletedToBoolConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is JobStatus.Completed;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
