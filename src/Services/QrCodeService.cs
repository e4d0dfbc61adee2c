using QRCoder;
using SkiaSharp;

namespace DalveTro.Services;

/// <summary>Draws QR codes: black modules on white, with a quiet zone of blank modules round them.</summary>
public class QrCodeService
{
    /// <summary>A square bitmap of about <paramref name="pixels"/> a side (whole pixels per module).</summary>
    public static SKBitmap GenerateQrSkBitmap(string text, int pixels, int quietZoneModules)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var matrix = data.ModuleMatrix;

        // QRCoder's matrix already holds a 4-module quiet zone; trim it to the one asked for.
        const int builtInQuietZone = 4;
        var trim = Math.Max(0, builtInQuietZone - quietZoneModules);
        var modules = matrix.Count - 2 * trim;
        var moduleSize = Math.Max(1, pixels / modules);
        var side = moduleSize * modules;

        var bitmap = new SKBitmap(side, side, SKColorType.Rgba8888, SKAlphaType.Opaque);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.White);
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = false };
        for (var y = 0; y < modules; y++)
        {
            for (var x = 0; x < modules; x++)
            {
                if (matrix[y + trim][x + trim])
                    canvas.DrawRect(x * moduleSize, y * moduleSize, moduleSize, moduleSize, paint);
            }
        }

        return bitmap;
    }

    /// <summary>The QR code of <paramref name="url"/> as an Avalonia bitmap (about 300 px, 2-module quiet zone).</summary>
    public Avalonia.Media.Imaging.Bitmap GenerateQrBitmap(string url)
    {
        using var bitmap = GenerateQrSkBitmap(url, 300, 2);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = new MemoryStream(data.ToArray());
        return new Avalonia.Media.Imaging.Bitmap(stream);
    }
}
