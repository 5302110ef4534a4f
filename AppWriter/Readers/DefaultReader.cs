using System;
using System.Collections.Generic;
using AppWriter.NLP;

namespace AppWriter.Readers
{
    /// <summary>
    /// The last resort for any window: the selection is copied through the clipboard (Reader's own
    /// ReadSelection and HasSelection). There is no caret to read around, and nothing can be
    /// selected or edited.
    /// </summary>
    public class DefaultReader : Reader
    {
        public DefaultReader(IntPtr hWnd) : base(hWnd)
        {
        }

        public override int SelectionStart { get { return -1; } }
        public override int SelectionEnd { get { return -1; } }

        public override string ReadToCaret(int charactersBefore)
        {
            return null;
        }

        public override string ReadFromCaret(int charactersAfter, out List<Sentence> sentences)
        {
            sentences = null;

            return null;
        }
    }
}
