/*
 * Reports modifier keys by checking the left and right virtual key of each with GetAsyncKeyState;
 * either side down returns true.
 */
using DalveTro.Interfaces;
using Vanara.PInvoke;

namespace DalveTro.Platforms.Windows;

public class WindowsKeyboardService : IKeyboardService
{
    public bool IsShiftKeyDown()
        => IsKeyDown(User32.VK.VK_LSHIFT) || IsKeyDown(User32.VK.VK_RSHIFT);

    public bool IsControlKeyDown()
        => IsKeyDown(User32.VK.VK_LCONTROL) || IsKeyDown(User32.VK.VK_RCONTROL);

    public bool IsCommandKeyDown()
        => IsKeyDown(User32.VK.VK_LWIN) || IsKeyDown(User32.VK.VK_RWIN);

    public bool IsAltKeyDown()
        => IsKeyDown(User32.VK.VK_LMENU) || IsKeyDown(User32.VK.VK_RMENU);

    /// <summary>
    /// Only the high bit 0x8000 counts: it is set while the key is currently down.
    /// </summary>
    private bool IsKeyDown(User32.VK vKey)
        => (User32.GetAsyncKeyState((int)vKey) & 0x8000) != 0;
}
