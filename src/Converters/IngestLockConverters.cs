using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace DalveTro.Converters;

/// <summary>A row's ingestion lock (bool) as a lock icon, open or closed.</summary>
public class IngestLockIconConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? "fas fa-lock" : "fas fa-lock-open";

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>A row's ingestion lock (bool) as the lock icon's colour: red when locked, green when open.</summary>
public class IngestLockIconColorConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? Brushes.IndianRed : Brushes.SeaGreen;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>A row's ingestion lock (bool) as the lock icon's tooltip.</summary>
public class IngestLockToolTipConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? "Locked: this folder is not ingested again" : "Not locked";

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
