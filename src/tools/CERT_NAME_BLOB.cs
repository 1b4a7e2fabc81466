/*
 * Pairs a byte count with an unmanaged data pointer, in sequential layout for interop.
 */
using System;
using System.Runtime.InteropServices;

namespace tools {
[StructLayout (LayoutKind.Sequential)]
public struct CERT_NAME_BLOB {
    public int cbData;
    public IntPtr pbData;
}

}
