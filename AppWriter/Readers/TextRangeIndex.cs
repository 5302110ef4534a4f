namespace AppWriter.Readers
{
    /// <summary>
    /// Where one PowerPoint text range starts in the reader's joined text, and where the caret is in it.
    /// </summary>
    public class TextRangeIndex
    {
        public int StartIndex { get; }
        public object TextRange { get; }
        public bool HasCaret { get; }
        public int CaretIndex { get; }

        public TextRangeIndex(int startIndex, object textRange, bool hasCaret, int caretIndex)
        {
            StartIndex = startIndex;
            TextRange = textRange;
            HasCaret = hasCaret;
            CaretIndex = caretIndex;
        }
    }
}
