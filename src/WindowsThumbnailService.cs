/*
 * Asks the Windows shell for a file's existing thumbnail and turns it into an Avalonia Bitmap,
 * going through a GDI+ image that is encoded as PNG in memory.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Avalonia.Media.Imaging;
using Vanara.PInvoke;
using static Vanara.PInvoke.Shell32;

namespace DalveTro;

public class WindowsThumbnailService : Interfaces.ISystemThumbnailService
{
    public Bitmap? GetThumbnail(string filePath)
    {
        object? imgFact = null;
        var scalingFactor = 1.0;
        var size = 256;
        var actualSize = new SIZE((int)(size * scalingFactor), (int)(size * scalingFactor));
        // A failed HRESULT throws here, outside the try below, so callers get an exception for an
        // unusable path, while later failures return null.
        var result = SHCreateItemFromParsingName(filePath, null, typeof(IShellItemImageFactory).GUID, out imgFact);
        if (result.Failed)
            // Failed to generate thumbnail;
            result.ThrowIfFailed("Failed to generate thumbnail factory");
        try
        {
            if (imgFact is IShellItemImageFactory factory)
            {
                // SIIGBF_THUMBNAILONLY asks for a real thumbnail rather than an icon fallback, at
                // 256 by 256 pixels because the scaling factor is 1.0.
                factory.GetImage(actualSize, SIIGBF.SIIGBF_THUMBNAILONLY,
                    out var hBmp);
                using (hBmp)
                {
                    if (hBmp is { IsInvalid: false })
                        using (var bmp = System.Drawing.Image.FromHbitmap(hBmp.DangerousGetHandle()))
                        using (var ms = new MemoryStream())
                        {
                            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                            // The PNG bytes are copied into a new stream for Avalonia, so the
                            // Bitmap does not depend on the GDI+ image or the HBITMAP, which are
                            // both released when their using blocks end.
                            return new Bitmap(new MemoryStream(ms.ToArray()));
                        }
                }
            }
        }
        catch (Exception)
        {
            // ignored
        }
        finally
        {
            if (imgFact != null)
            {
                // Releases the shell item's COM reference whether or not a thumbnail was produced.
                Marshal.ReleaseComObject(imgFact);
                imgFact = null;
            }
        }

        return null;
    }
}
