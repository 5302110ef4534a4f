using System;
using System.Runtime.InteropServices;

namespace AppWriter.Interop
{
    /// <summary>
    /// A key event of the low-level keyboard hook.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public IntPtr dwExtraInfo;
    }
}
