/*
 * Calls the CUPS cupsGetPPD3 function to obtain the local path of a printer's PPD file, reusing an
 * earlier copy when CUPS reports it unchanged.
 */
using System.Runtime.InteropServices;

namespace DalveTro.Platforms.MacOS.Printing;

/// <summary>
/// Thread-safe wrapper around the cupsGetPPD3 CUPS function.
/// </summary>
public static class CupsPpd3Helper
{
    private const string CupsLibrary = "/usr/lib/libcups.2.dylib";

    public enum HttpStatus
    {
        Error = -1,
        Ok = 200,
        NotModified = 304,
        NotFound = 404
    }

    [DllImport(CupsLibrary, CallingConvention = CallingConvention.Cdecl)]
    private static extern HttpStatus cupsGetPPD3(
        IntPtr http,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        ref long modtime,
        byte[] buffer,
        nuint bufsize);

    /// <summary>
    /// Passes existingTempFile, if it still exists, in the path buffer together with modTime;
    /// otherwise modTime is reset to 0. Ok returns the new null-terminated path read from the
    /// buffer, NotModified returns existingTempFile, and any other status returns null.
    /// </summary>
    public static string? GetPpdPathThreadSafe(string printerName, ref long modTime, string? existingTempFile = null)
    {
        const nuint bufferSize = 1024;
        var pathBuffer = new byte[bufferSize];

        if (!string.IsNullOrEmpty(existingTempFile) && File.Exists(existingTempFile))
        {
            var tempBytes = System.Text.Encoding.UTF8.GetBytes(existingTempFile);
            // At most 1023 bytes are copied, so the buffer's last byte stays 0 as the C string
            // terminator.
            Array.Copy(tempBytes, pathBuffer, Math.Min(tempBytes.Length, (int)(bufferSize - 1)));
        }
        else
        {
            modTime = 0;
        }

        var result = cupsGetPPD3(IntPtr.Zero, printerName, ref modTime, pathBuffer, bufferSize);

        if (result == HttpStatus.Ok)
        {
            var nullIndex = Array.IndexOf(pathBuffer, (byte)0);
            var length = nullIndex >= 0 ? nullIndex : pathBuffer.Length;
            return System.Text.Encoding.UTF8.GetString(pathBuffer, 0, length);
        }
        else if (result == HttpStatus.NotModified)
        {
            return existingTempFile;
        }

        return null;
    }
}
