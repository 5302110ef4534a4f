/*
 * Declares interop types: an enum of search-result navigation directions, a flag for destination
 * navigation, and a grid-parameter struct whose field layout is fixed for marshalling.
 */
namespace PDFXEdit {
    public enum PXV_GoToSearchResultDir : int {
        PXV_GoToSearchResult_First = 0x00000000,
        PXV_GoToSearchResult_Last = 0x00000001,
        PXV_GoToSearchResult_Next = 0x00000002,
        PXV_GoToSearchResult_Prev = 0x00000003,
        PXV_GoToSearchResult_Selected = 0x00000004,
    }
    public enum PXV_GotoDestinationFlags : int {
        GotoDestFlag_IgnoreZoomChange = 0x00000001,
    }
    /// <summary>
    /// Sequential layout with Pack = 4 keeps field order and alignment fixed when marshalled, so
    /// reordering, adding or retyping fields changes the layout.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 4)]
    public struct PXV_GridParams {
        [System.Runtime.InteropServices.ComAliasName("PDFXEdit.ULONG_T")]
        public uint nSize;
        public float nCellWidth;
        public float nCellHeight;
        public float nLeftOffset;
        public float nTopOffset;
        [System.Runtime.InteropServices.ComAliasName("PDFXEdit.ULONG_T")]
        public uint nCellDivs;
    }
}
