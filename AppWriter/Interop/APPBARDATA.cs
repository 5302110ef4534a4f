using System;
using System.Runtime.InteropServices;

namespace AppWriter.Interop
{
    /// <summary>
    /// The app bar message data of SHAppBarMessage.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct APPBARDATA
    {
        public int cbSize;
        public IntPtr hWnd;
        public int uCallbackMessage;
        public int uEdge;
        public RECT rc;
        public IntPtr lParam;

        public APPBARDATA(IntPtr hWnd)
        {
            cbSize = Marshal.SizeOf(typeof(APPBARDATA));
            this.hWnd = hWnd;
            uCallbackMessage = 0;
            uEdge = 0;
            rc = new RECT();
            lParam = IntPtr.Zero;
        }
    }
}
