using System;
using System.Runtime.InteropServices;

namespace AppWriter.Interop
{
    /// <summary>
    /// The focus, capture and caret of a thread, from GetGUIThreadInfo; rcCaret is in the client
    /// coordinates of hwndCaret.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct GUITHREADINFO
    {
        public int cbSize;
        public uint flags;
        public IntPtr hwndActive;
        public IntPtr hwndFocus;
        public IntPtr hwndCapture;
        public IntPtr hwndMenuOwner;
        public IntPtr hwndMoveSize;
        public IntPtr hwndCaret;
        public RECT rcCaret;
    }
}
