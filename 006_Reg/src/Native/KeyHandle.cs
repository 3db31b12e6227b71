using Microsoft.Win32.SafeHandles;

namespace Reg.Native;

/// <summary>An open registry key (HKEY). A borrowed hive root (HKEY_LOCAL_MACHINE) must never be closed - the constructor marks it -.</summary>
public sealed class KeyHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    public KeyHandle() : base(ownsHandle: true) { }

    /// <summary>
    /// Wraps a predefined root without owning it, so disposing never calls RegCloseKey on it.
    /// </summary>
    internal KeyHandle(nint predefined) : base(ownsHandle: false) => SetHandle(predefined);

    /// <summary>
    /// Zero means ERROR_SUCCESS; any other result reports the release as failed.
    /// </summary>
    protected override bool ReleaseHandle() => NativeMethods.RegCloseKey(handle) == 0;
}
