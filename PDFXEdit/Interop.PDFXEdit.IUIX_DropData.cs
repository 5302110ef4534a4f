/*
 * Read-only COM view of one drop: its data format, storage medium, effect value and position, each
 * read from the native object on every property access.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PDFXEdit
{
    [Guid("05967c74-c2ab-4944-80e9-b21159d3748b")]
    [ComImport]
    [ComConversionLoss]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IUIX_DropData
    {
        [DispId(1610678272)]
        tagFORMATETC FmtEtc { [MethodImpl(MethodImplOptions.InternalCall)] get; }

        /// <summary>
        /// Exposed only as a raw pointer, so callers must marshal the storage medium themselves.
        /// </summary>
        [DispId(1610678273)]
        [ComAliasName("PDFXEdit.wireSTGMEDIUM")]
        IntPtr Stgmed { [MethodImpl(MethodImplOptions.InternalCall)][return: ComAliasName("PDFXEdit.wireSTGMEDIUM")] get; }

        [DispId(1610678274)]
        int Effect { [MethodImpl(MethodImplOptions.InternalCall)] get; }

        [DispId(1610678275)]
        tagPOINT Pos { [MethodImpl(MethodImplOptions.InternalCall)] get; }
    }
}
