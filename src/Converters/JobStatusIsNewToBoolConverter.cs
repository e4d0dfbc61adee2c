using System.Globalization;
using Avalonia.Data.Converters;
using DalveTro.Models;

namespace DalveTro.Converters;

/// <summary>
/// True when the value is <see cref="JobStatus.New"/>: a job that was added but never queued
/// (the uploader shows its "queue" button then). Anything else, null included, gives false.
/// </summary>
public class JobStatusIsNewToBoolConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is JobStatus.New;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
