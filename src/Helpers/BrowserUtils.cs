using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DalveTro.Helpers;

public static class BrowserUtils
{
    /// <summary>
    /// Windows opens the link through the shell; macOS and Linux (which stands in for it) through the
    /// open command. Other platforms
    /// do nothing unless an exception reaches the shell fallback.
    /// </summary>
    public static void OpenUrl(string url)
    {
        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                Process.Start(new ProcessStartInfo(url)
                {
                    UseShellExecute = true
                });
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                Process.Start("open", url);
            }
        }
        catch
        {
            Process.Start(new ProcessStartInfo(url)
            {
                UseShellExecute = true
            });
        }
    }
}
