// Stand-in for the Vanara.PInvoke.Shell32 package (not served here): only the members this program calls.
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Vanara.PInvoke;

public static class Shell32
{
    /// <summary>
    /// Only the thumbnail-only flag is defined here; Vanara's SIIGBF also has the other Windows
    /// values, such as SIIGBF_RESIZETOFIT (0).
    /// </summary>
    [Flags]
    public enum SIIGBF
    {
        SIIGBF_THUMBNAILONLY = 0x8,
    }

    [ComImport]
    [Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IShellItemImageFactory
    {
        [PreserveSig]
        HRESULT GetImage(SIZE size, SIIGBF flags, out Gdi32.SafeHBITMAP phbm);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern HRESULT SHCreateItemFromParsingName(
        string pszPath,
        IBindCtx? pbc,
        in Guid riid,
        [MarshalAs(UnmanagedType.Interface, IidParameterIndex = 2)] out object? ppv);
}
