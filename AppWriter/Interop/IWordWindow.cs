using System.Runtime.InteropServices;

namespace AppWriter.Interop
{
    /// <summary>
    /// The IDispatch of a word-processor document window, as AccessibleObjectFromWindow gives it
    /// for OBJID_NATIVEOM; its members are called late-bound.
    /// </summary>
    [ComImport, Guid("00020400-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IWordWindow
    {
    }
}
