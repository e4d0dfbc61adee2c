/*
 * Queries whether each modifier key (Shift, Control, Command, Alt) is down.
 */
namespace DalveTro.Interfaces;

public interface IKeyboardService
{
    bool IsShiftKeyDown();
    bool IsControlKeyDown();
    bool IsCommandKeyDown();
    bool IsAltKeyDown();
}
