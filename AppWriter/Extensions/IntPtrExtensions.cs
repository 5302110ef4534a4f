using System;
using System.Runtime.InteropServices;
using System.Text;

namespace AppWriter.Extensions
{
    public static class IntPtrExtensions
    {
        /// <summary>
        /// Reads the NUL-terminated UTF-8 string the pointer points at; a null pointer gives null.
        /// </summary>
        public static string PtrToStringUTF8(this IntPtr ptr)
        {
            if (ptr == IntPtr.Zero)
            {
                return null;
            }
            var length = 0;
            while (Marshal.ReadByte(ptr, length) != 0)
            {
                length++;
            }
            var bytes = new byte[length];
            Marshal.Copy(ptr, bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
