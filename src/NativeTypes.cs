using System.Runtime.InteropServices;

// The native types of Module, with their 32-bit Windows sizes; Module reads their fields by byte offset.
[StructLayout(LayoutKind.Sequential, Size = 56)]
internal struct Serial { }

[StructLayout(LayoutKind.Sequential, Size = 1080)]
internal struct DlInterface { }

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct DlConfig { }

[StructLayout(LayoutKind.Sequential, Size = 28)]
internal struct _DCB { }

[StructLayout(LayoutKind.Sequential, Size = 20)]
internal struct _COMMTIMEOUTS { }

[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct _COMSTAT { }

[StructLayout(LayoutKind.Sequential, Size = 20)]
internal struct _OVERLAPPED { }

[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct _SECURITY_ATTRIBUTES { }

internal struct HINSTANCE__ { }

internal struct _iobuf { }
