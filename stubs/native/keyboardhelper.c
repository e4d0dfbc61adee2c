/* Stand-in for the macOS key-state helper (libKeyboardHelper.dylib), built on this machine under
 * the name the program imports. There is no keyboard device to ask here: no key reads as down. */
#include <stdbool.h>

bool IsKeyDown(int keyCode)
{
    (void)keyCode;
    return false;
}
