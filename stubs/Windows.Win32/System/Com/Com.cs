// Stands in for the Windows.Win32.System.Com types that Microsoft.Windows.CsWin32 would generate
// (CLSCTX, STGM, IAgileObject; PROPVARIANT in StructuredStorage), by hand, as objbase.h, objidl.h
// and propidlbase.h declare them.
using System.Runtime.InteropServices;

using Windows.Win32.Foundation;

namespace Windows.Win32.System.Com
{
    [Flags]
    internal enum CLSCTX : uint
    {
        CLSCTX_INPROC_SERVER = 0x1,
        CLSCTX_INPROC_HANDLER = 0x2,
        CLSCTX_LOCAL_SERVER = 0x4,
        CLSCTX_REMOTE_SERVER = 0x10,
        CLSCTX_ALL = CLSCTX_INPROC_SERVER | CLSCTX_INPROC_HANDLER | CLSCTX_LOCAL_SERVER | CLSCTX_REMOTE_SERVER,
    }

    [Flags]
    internal enum STGM : uint
    {
        STGM_DIRECT = 0x0,
    }

    /// <summary>Marks an object as callable from any apartment.</summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90")]
    internal interface IAgileObject
    {
    }
}

namespace Windows.Win32.System.Com.StructuredStorage
{
    /// <summary>
    /// A PROPVARIANT: the type tag, three reserved words, then a 16-byte union (8 on 32-bit), of
    /// which only the string member is read here.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct PROPVARIANT
    {
        [FieldOffset(0)]
        public ushort vt;

        [FieldOffset(8)]
        public PWSTR pwszVal;

        [FieldOffset(8)]
        private BLOB blob;

        private struct BLOB
        {
            public uint cbSize;

            public nint pBlobData;
        }
    }
}
