// Stand-in for the Vanara.PInvoke.Shell32 package (not served here): only the members this program calls.
using System.Runtime.InteropServices;

namespace Vanara.PInvoke;

public static class Gdi32
{
    /// <summary>
    /// An HBITMAP that is deleted with DeleteObject when disposed.
    /// </summary>
    public sealed class SafeHBITMAP : SafeHandle
    {
        public SafeHBITMAP() : base(IntPtr.Zero, true)
        {
        }

        public override bool IsInvalid => handle == IntPtr.Zero;

        protected override bool ReleaseHandle() => DeleteObject(handle);
    }

    [DllImport("gdi32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeleteObject(IntPtr hObject);
}
