// Stand-in for the Vanara.PInvoke.Shell32 package (not served here): only the members this program calls.
using System.Runtime.InteropServices;

namespace Vanara.PInvoke;

[StructLayout(LayoutKind.Sequential)]
public readonly struct HRESULT
{
    private readonly int _value;

    public HRESULT(int value) => _value = value;

    public bool Failed => _value < 0;

    public void ThrowIfFailed(string? message = null)
    {
        if (Failed)
            throw new COMException(message, _value);
    }
}
