/*
 * Interop layout whose two name fields marshal as pointers to Unicode strings, followed by numeric
 * type, flags and key fields and an unmanaged parameter pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace tools {
[StructLayout (LayoutKind.Sequential, CharSet=CharSet.Unicode)]
public struct CRYPT_KEY_PROV_INFO {
    [MarshalAs (UnmanagedType.LPWStr)]
    public string pwszContainerName;
    [MarshalAs (UnmanagedType.LPWStr)]
    public string pwszProvName;
    public uint   dwProvType;
    public uint   dwFlags;
    public uint   cProvParam;
    public IntPtr rgProvParam;
    public uint   dwKeySpec;
}

}
