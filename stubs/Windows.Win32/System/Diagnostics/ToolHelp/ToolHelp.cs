// Stands in for the Windows.Win32.System.Diagnostics.ToolHelp types that Microsoft.Windows.CsWin32
// would generate (tlhelp32.h), by hand, with only what PelvoDor.Capture uses.
using System.Runtime.InteropServices;

namespace Windows.Win32.System.Diagnostics.ToolHelp;

[Flags]
internal enum CREATE_TOOLHELP_SNAPSHOT_FLAGS : uint
{
    TH32CS_SNAPPROCESS = 0x2,
}

[StructLayout(LayoutKind.Sequential)]
internal struct PROCESSENTRY32W
{
    public uint dwSize;
    public uint cntUsage;
    public uint th32ProcessID;
    public nuint th32DefaultHeapID;
    public uint th32ModuleID;
    public uint cntThreads;
    public uint th32ParentProcessID;
    public int pcPriClassBase;
    public uint dwFlags;
    public __char_260 szExeFile;
}

/// <summary>WCHAR[MAX_PATH], kept as UTF-16 code units so the struct stays blittable.</summary>
internal unsafe struct __char_260
{
    private fixed ushort value[260];

    public override string ToString()
    {
        fixed (ushort* text = value)
        {
            var all = new ReadOnlySpan<char>(text, 260);
            var end = all.IndexOf('\0');
            return new string(end < 0 ? all : all[..end]);
        }
    }
}
