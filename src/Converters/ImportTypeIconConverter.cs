using System.Globalization;
using Avalonia.Data.Converters;
using DalveTro.Models;

namespace DalveTro.Converters;

/// <summary>An import row's <see cref="ItemType"/> as an icon: a folder, or a single picture file.</summary>
public class ImportTypeIconConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is ItemType.File ? "fas fa-file-image" : "fas fa-folder";

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
