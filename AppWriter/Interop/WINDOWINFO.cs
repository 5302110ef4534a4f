using System.Runtime.InteropServices;

namespace AppWriter.Interop
{
    /// <summary>
    /// The window information of GetWindowInfo.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WINDOWINFO
    {
        public uint cbSize;
        public RECT rcWindow;
        public RECT rcClient;
        public uint dwStyle;
        public uint dwExStyle;
        public uint dwWindowStatus;
        public uint cxWindowBorders;
        public uint cyWindowBorders;
        public ushort atomWindowType;
        public ushort wCreatorVersion;

        /// <summary>
        /// Sets cbSize, which GetWindowInfo requires; the argument is not used.
        /// </summary>
        public WINDOWINFO(bool? filler) : this()
        {
            cbSize = (uint)Marshal.SizeOf(typeof(WINDOWINFO));
        }
    }
}
