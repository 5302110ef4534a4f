/*
 * Holds text starting at a word's beginning, with CaretIndex as the caret's offset within Text.
 */
namespace AppWriter.Readers
{
    public class TextFromWordDelimiter
    {
        public readonly int CaretIndex;
        public readonly string Text;

        public TextFromWordDelimiter(int caretIndex, string text)
        {
            CaretIndex = caretIndex;
            Text = text;
        }
    }
}
