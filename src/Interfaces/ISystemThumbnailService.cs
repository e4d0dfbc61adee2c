/*
 * Contract for getting an Avalonia Bitmap thumbnail for a file path, or null.
 */
using Avalonia.Media.Imaging;

namespace DalveTro.Interfaces;

public interface ISystemThumbnailService
{
    Bitmap? GetThumbnail(string filePath);
}
