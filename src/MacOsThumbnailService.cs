/*
 * Produces a thumbnail Avalonia Bitmap for a file on macOS by calling a native wrapper library,
 * which returns an encoded image buffer. The buffer is copied into managed memory, decoded, and
 * then released with the C runtime's free.
 */
using Avalonia.Media.Imaging;
using DalveTro.Interfaces;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace DalveTro;

public class MacOsThumbnailService : ISystemThumbnailService, IDisposable
{
    [DllImport("libQLThumbnailWrapper.dylib", EntryPoint = "generate_thumbnail_for_image")]
    public static extern int GenerateThumbnailForImage(string filepath, int maxDimension, double scale,
        out nint outData, out int outLength);

    [DllImport("libc", EntryPoint = "free")]
    public static extern void free(IntPtr ptr);


    public Bitmap? GetThumbnail(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;

        // A nonzero return code, a null buffer or a zero length each produce null without any
        // decoding.
        if (GenerateThumbnailForImage(path, 200, 2.0, out var dataPtr, out var dataLen) != 0 || dataPtr == IntPtr.Zero ||
            dataLen == 0)
            return null;

        try
        {
            var buffer = new byte[dataLen];
            Marshal.Copy(dataPtr, buffer, 0, dataLen);
            using var ms = new MemoryStream(buffer);
            return new Bitmap(ms);
        }
        catch (Exception)
        {
        }
        finally
        {
            // Frees the native buffer whether decoding succeeded or threw; the Bitmap was built
            // from the managed copy, so it does not depend on this memory.
            free(dataPtr);
        }

        return null;
    }

    public void Dispose()
    {
    }
}
