using System;
using System.Runtime.InteropServices;

namespace AppWriter.Interop
{
    /// <summary>
    /// A mouse event of the low-level mouse hook; the wheel's delta is the high word of mouseData.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MSLLHOOKSTRUCT
    {
        public POINT pt;
        public int mouseData;
        public uint flags;
        public uint time;
        public IntPtr dwExtraInfo;
    }
}
