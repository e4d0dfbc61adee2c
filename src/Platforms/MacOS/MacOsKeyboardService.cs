/*
 * Reports whether a modifier key is held by asking MacKeyboardHelper.IsKeyDown about two key codes
 * per method; either code reporting down makes the method return true.
 */
using DalveTro.Interfaces;

namespace DalveTro.Platforms.MacOS;

public class MacOsKeyboardService : IKeyboardService
{
    public bool IsAltKeyDown() => MacKeyboardHelper.IsKeyDown(58) || MacKeyboardHelper.IsKeyDown(61);
    public bool IsCommandKeyDown() => MacKeyboardHelper.IsKeyDown(55) || MacKeyboardHelper.IsKeyDown(54);
    public bool IsControlKeyDown() => MacKeyboardHelper.IsKeyDown(59) || MacKeyboardHelper.IsKeyDown(62);
    public bool IsShiftKeyDown() => MacKeyboardHelper.IsKeyDown(56) || MacKeyboardHelper.IsKeyDown(60);
}
