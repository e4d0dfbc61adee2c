using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using DalveTro.Enums;
using DalveTro.Models;
using DalveTro.ViewModels;

namespace DalveTro.Converters;

/// <summary>The pairing light: green with a web page paired, amber with only the hub, grey when off.</summary>
public class PairStatusToBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        PairStatus.WebPeerConnected => Brushes.SeaGreen,
        PairStatus.ServerOnly => Brushes.Orange,
        _ => Brushes.Gray,
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>A roster source's name as the source picker shows it.</summary>
public class DataSourceModeDisplayConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        DataSourceMode.LocalCsv => "Local CSV",
        DataSourceMode.OnlineDatabase => "Online Database",
        DataSourceMode.GoogleSheets => "Google Sheets",
        DataSourceMode.MainEvent => "Main Event",
        DataSourceMode.Offline => "Offline",
        _ => value?.ToString(),
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>A roster row's colour: green once photographed, red on a save error, none otherwise.</summary>
public class PlayerItemStatusToColorConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        PlayerItemStatus.Processed => Brushes.SeaGreen,
        PlayerItemStatus.Error => Brushes.IndianRed,
        _ => Brushes.Transparent,
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>Online (true) green, offline red.</summary>
public class OnlineStatusToColorConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? Brushes.SeaGreen : Brushes.IndianRed;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>Picks <see cref="TrueObject"/> or <see cref="FalseObject"/> by a bool.</summary>
public class BoolToObjectConverter : IValueConverter
{
    public object? TrueObject { get; set; }
    public object? FalseObject { get; set; }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? TrueObject : FalseObject;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Equals(value, TrueObject);
}
