using System;
using System.Runtime.InteropServices;

namespace PDFXEdit
{
    /// <summary>
    /// COM FORMATETC: clipboard format, target device, aspect, page index and storage medium kind,
    /// in the native field order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct tagFORMATETC
    {
        public ushort cfFormat;
        public IntPtr ptd;
        public uint dwAspect;
        public int lindex;
        public uint tymed;
    }

    /// <summary>
    /// COM POINT: two 4-byte coordinates.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct tagPOINT
    {
        public int x;
        public int y;
    }
}
