using System.Runtime.InteropServices;

/// <summary>
/// Native classes of Module1, reached only through pointers and byte offsets.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 216)]
internal struct CConfig
{
}

[StructLayout(LayoutKind.Sequential, Size = 262224)]
internal struct CSaft
{
}

/// <summary>
/// Two ints: x, then y.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct TSPoint
{
}

/// <summary>
/// The C runtime's FILE, only ever handled through pointers.
/// </summary>
internal struct _iobuf
{
}

internal struct w
{
}

internal struct x
{
}

internal struct y
{
}
