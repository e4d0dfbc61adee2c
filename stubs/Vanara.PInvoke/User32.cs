// Stand-in for the Vanara.PInvoke.User32 package (not served here): only the members this program calls.
using System.Runtime.InteropServices;

namespace Vanara.PInvoke;

public static class User32
{
    public enum VK
    {
        VK_LWIN = 0x5B,
        VK_RWIN = 0x5C,
        VK_LSHIFT = 0xA0,
        VK_RSHIFT = 0xA1,
        VK_LCONTROL = 0xA2,
        VK_RCONTROL = 0xA3,
        VK_LMENU = 0xA4,
        VK_RMENU = 0xA5,
    }

    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern short GetAsyncKeyState(int vKey);
}
