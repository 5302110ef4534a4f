/*
 * COM interface for managing a drop target's list of accepted data formats, added by clipboard
 * format number or full FORMATETC, plus a drag-entered flag.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PDFXEdit
{
    [Guid("f3a88e81-7d24-4b55-828e-b4bbc5ea6d8f")]
    [TypeLibType(TypeLibTypeFlags.FNonExtensible)]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IUIX_DropTargetSupport
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        void AddSuppFmt([In] int nClipFmt);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void AddSuppFmt2([In] ref tagFORMATETC stFmtEtc);

        /// <summary>
        /// Empties the accepted-format list; any format still wanted must be added again
        /// afterwards.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void ClearSuppFmtList();

        [DispId(1610678275)]
        bool IsDragEntered { [MethodImpl(MethodImplOptions.InternalCall)] get; }
    }
}
