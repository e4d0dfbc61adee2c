using System.Globalization;
using Avalonia.Data.Converters;
using DalveTro.Models;

namespace DalveTro.Converters;

/// <summary>
/// The Font Awesome icon of a job row's start/stop button, from what pressing it will do
/// (<see cref="UploadJob.ControlStatus"/>): Start → play, Stop → pause, Resume → resume (rotate).
/// Null or another value gives the play icon.
/// </summary>
public class ControlStatusToIconConverter : IValueConverter
{
    public const string PlayIcon = "fas fa-play";
    public const string PauseIcon = "fas fa-pause";
    public const string ResumeIcon = "fas fa-rotate-right";

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        ControlStatus.Stop => PauseIcon,
        ControlStatus.Resume => ResumeIcon,
        _ => PlayIcon,
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
