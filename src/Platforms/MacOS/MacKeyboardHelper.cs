/*
 * Imports IsKeyDown from the native libKeyboardHelper.dylib and marshals its result as a one-byte
 * bool.
 */
using System.Runtime.InteropServices;

namespace DalveTro.Platforms.MacOS
{
    internal static class MacKeyboardHelper
    {
        [DllImport("libKeyboardHelper.dylib")]
        [return: MarshalAs(UnmanagedType.I1)] // Specify the bool marshaling
        public static extern bool IsKeyDown(int keyCode);
    }
}
