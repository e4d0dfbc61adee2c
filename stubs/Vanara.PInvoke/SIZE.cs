// Stand-in for the Vanara.PInvoke.Shell32 package (not served here): only the members this program calls.
using System.Runtime.InteropServices;

namespace Vanara.PInvoke;

[StructLayout(LayoutKind.Sequential)]
public struct SIZE
{
    public int cx;
    public int cy;

    public SIZE(int width, int height)
    {
        cx = width;
        cy = height;
    }
}
