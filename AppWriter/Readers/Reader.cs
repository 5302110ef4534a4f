/*
 * Defines the base for readers that pull text around the caret from another application's focused
 * window and can select, insert and replace text there. Subclasses supply ReadToCaret,
 * ReadFromCaret and the selection bounds. The base builds word-level helpers on those reads and
 * offers clipboard-based fallbacks for reading and detecting a selection. TryParse tells whether a
 * reader works for the window, so a caller can try readers in turn.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using AppWriter.Helpers;
using AppWriter.Interop;
using AppWriter.NLP;

namespace AppWriter.Readers
{
    public abstract class Reader
    {
        protected IntPtr _hWnd;

        public IntPtr HWnd { get { return _hWnd; } }
        /// <summary>
        /// These public capability flags return the protected properties below, which are false
        /// unless a subclass overrides either layer.
        /// </summary>
        public virtual bool HasCursor { get { return _hasCursor; } }
        public virtual bool CanSelect { get { return _canSelect; } }
        public virtual bool CanEdit { get { return _canEdit; } }

        protected virtual bool _hasCursor { get; set; }
        protected virtual bool _canSelect { get; set; }
        protected virtual bool _canEdit { get; set; }

        public Reader(IntPtr hWnd)
        {
            _hWnd = hWnd;
        }

        /// <summary>
        /// Counts word characters from the caret forward, where letters, digits, underscore and
        /// dash punctuation all count. For "lo world" after the caret, the space at index 2 gives
        /// 2. Text with no delimiter returns its full length, and a null read throws inside the try
        /// and yields 0.
        /// </summary>
        public int CharactersToWordDelimiter()
        {
            if (!HasCursor)
                return 0;

            try
            {
                var text = ReadFromCaret(100, out var sentences);

                var match = Regex.Match(text, @"[^\w\p{Pd}]");
                return match.Success ? match.Index : text.Length;
            } catch (Exception exc) 
            {
                Logger.LogExeption(exc, exc.Message);

                return 0;
            }
        }

        /// <summary>
        /// Joins the word part before the caret with up to charactersAfter characters after it.
        /// Example: before is "say hel" and after is "lo world". The last delimiter before the
        /// caret is the space at index 3, so CaretIndex is 7-3-1 = 3 and Text is "hello world".
        /// </summary>
        public TextFromWordDelimiter ReadFromWordDelimiter(int charactersAfter, out List<Sentence> sentences)
        {
            sentences = null;

            if (!HasCursor)
                return null;

            try 
            {
                var textFromCaret = ReadFromCaret(charactersAfter, out sentences);

                if (textFromCaret == null)
                    return null;

                if (textFromCaret == "")
                    return new TextFromWordDelimiter(0, "");

                // A delimiter right at the caret means no word continues into it from the left, so
                // nothing before the caret is needed.
                if (Regex.Match(textFromCaret.Substring(0, 1), @"[^\w\p{Pd}]").Success)
                    return new TextFromWordDelimiter(0, textFromCaret);

                var textToCaret = ReadToCaret(100);
                var match = Regex.Match(textToCaret, @"[^\w\p{Pd}]", RegexOptions.RightToLeft);

                if (match.Success)
                {
                    // The delimiter is the last character before the caret, so no word part
                    // precedes it.
                    if (match.Index == textToCaret.Length - 1)
                        return new TextFromWordDelimiter(0, textFromCaret);

                    return new TextFromWordDelimiter(textToCaret.Length - match.Index - 1, 
                        textToCaret.Substring(match.Index + 1) + textFromCaret);
                }

                // With no delimiter in the last 100 characters, all of them are taken as the start
                // of the word.
                return new TextFromWordDelimiter(textToCaret.Length, textToCaret + textFromCaret);
            } catch (Exception exc)
            {
                Logger.LogExeption(exc, exc.Message);

                return null;
            }
        }

        public abstract int SelectionStart { get; }
        public abstract int SelectionEnd { get; }

        public abstract string ReadToCaret(int charactersBefore);
        public abstract string ReadFromCaret(int charactersAfter, out List<Sentence> sentences);

        /// <summary>
        /// Fallback copies the selection through the clipboard, waiting up to 250 ms for the
        /// copied text.
        /// </summary>
        public virtual string ReadSelection(out List<Sentence> sentences)
        {
            // The clipboard fallback never produces sentences.
            sentences = null;

            return ClipboardHelper.CopySelected(250);
        }

        public virtual int GetCursorPosition()
        {
            return -1;
        }

        public virtual void SetCursorPosition(int index)
        {
        }

        /// <summary>
        /// Reuses the same clipboard copy as ReadSelection; any non-empty copied text counts as a
        /// selection.
        /// </summary>
        public virtual bool HasSelection(HasSelectionContext hasSelectionContext)
        {
            return !string.IsNullOrEmpty(ClipboardHelper.CopySelected(250));
        }

        public virtual void SelectText(int startIndex, int length)
        {
        }

        public virtual void ClearSelection(SelectionBoundary selectionBoundary)
        {
        }

        public virtual void InsertText(int index, string text)
        {
        }

        public virtual void ReplaceText(int startIndex, int length, string replacement)
        {
        }

        /// <summary>
        /// Succeeds when any of the three reads returns non-null. Subclasses return null when they
        /// are not attached to the window, so such a reader reports false.
        /// </summary>
        public virtual bool TryParse()
        {
            if (ReadToCaret(100) != null)
                return true;

            if (ReadFromCaret(100, out var _) != null)
                return true;

            if (ReadSelection(out var _) != null)
                return true;

            return false;
        }

        public virtual void Test()
        {
        }
    }
}
