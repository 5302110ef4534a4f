/*
 * Wraps UI Automation's TextPattern of whichever element has keyboard focus, looked up again on
 * every call, so the reader follows focus rather than holding one element. Caret and selection
 * positions come from GetOffset, which measures the text from the document's start up to one
 * endpoint of the first selection range. Reads clone that selection, collapse it and stretch it by
 * characters, and selecting moves a collapsed range forward from the document's start. Every
 * public member catches exceptions, logs them and returns -1, null or nothing, so a missing
 * pattern or an empty selection degrades instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using AppWriter.Helpers;
using AppWriter.NLP;

namespace AppWriter.Readers
{
    /// <summary>
    /// Reads and selects the text of the focused element through UI Automation's TextPattern, for
    /// windows that no specialised reader knows. The pattern offers no editing. Offsets count
    /// characters from the start of the element's text; the caret is the end of the selection.
    /// </summary>
    public class AutomationReader : Reader
    {
        protected override bool _hasCursor { get; set; } = true;
        protected override bool _canSelect { get; set; } = true;

        public AutomationReader(IntPtr hWnd) : base(hWnd)
        {
        }

        /// <summary>
        /// Looked up on each call. It is null when nothing has focus or the focused element has no
        /// TextPattern, and callers then throw on the dereference and end in their catch.
        /// </summary>
        private static TextPattern GetTextPattern()
        {
            var element = AutomationElement.FocusedElement;
            object pattern = null;

            return element != null && element.TryGetCurrentPattern(TextPattern.Pattern, out pattern) ? (TextPattern)pattern : null;
        }

        private static int GetOffset(TextPattern pattern, TextPatternRangeEndpoint endpoint)
        {
            var range = pattern.DocumentRange.Clone();
            // Pulls the clone's end back to the chosen endpoint of the first selection range, so
            // the clone covers exactly the text before that point. Example: in "hello world" with
            // "world" selected, Start gives 6 and End gives 11. An empty selection array makes [0]
            // throw, which the callers catch.
            range.MoveEndpointByRange(TextPatternRangeEndpoint.End, pattern.GetSelection()[0], endpoint);

            // -1 asks for all of the range's text, so its length is the character offset.
            return range.GetText(-1).Length;
        }

        public override int SelectionStart
        {
            get
            {
                try
                {
                    return GetOffset(GetTextPattern(), TextPatternRangeEndpoint.Start);
                }
                catch (Exception exc)
                {
                    Logger.LogExeption(exc, exc.Message);
                    // -1 is the failure value, and GetCursorPosition and ClearSelection pass it on
                    // unchanged.
                    return -1;
                }
            }
        }

        public override int SelectionEnd
        {
            get
            {
                try
                {
                    return GetOffset(GetTextPattern(), TextPatternRangeEndpoint.End);
                }
                catch (Exception exc)
                {
                    Logger.LogExeption(exc, exc.Message);
                    return -1;
                }
            }
        }

        public override string ReadToCaret(int charactersBefore)
        {
            try
            {
                var range = GetTextPattern().GetSelection()[0].Clone();
                // Collapses the range onto the selection's start, so the selected text is
                // excluded. The start then walks back up to charactersBefore characters, fewer
                // near the start of the text.
                range.MoveEndpointByRange(TextPatternRangeEndpoint.End, range, TextPatternRangeEndpoint.Start);
                range.MoveEndpointByUnit(TextPatternRangeEndpoint.Start, TextUnit.Character, -charactersBefore);

                return range.GetText(-1);
            }
            catch (Exception exc)
            {
                Logger.LogExeption(exc, exc.Message);
                return null;
            }
        }

        public override string ReadFromCaret(int charactersAfter, out List<Sentence> sentences)
        {
            // No sentences are built here, so callers always get null.
            sentences = null;

            try
            {
                var range = GetTextPattern().GetSelection()[0].Clone();
                // Collapses onto the selection's end, so only text after the caret is read, then
                // extends the end by up to charactersAfter characters.
                range.MoveEndpointByRange(TextPatternRangeEndpoint.Start, range, TextPatternRangeEndpoint.End);
                range.MoveEndpointByUnit(TextPatternRangeEndpoint.End, TextUnit.Character, charactersAfter);

                return range.GetText(-1);
            }
            catch (Exception exc)
            {
                Logger.LogExeption(exc, exc.Message);
                return null;
            }
        }

        public override string ReadSelection(out List<Sentence> sentences)
        {
            sentences = null;

            try
            {
                return GetTextPattern().GetSelection()[0].GetText(-1);
            }
            catch (Exception exc)
            {
                Logger.LogExeption(exc, exc.Message);
                return null;
            }
        }

        public override bool HasSelection(HasSelectionContext hasSelectionContext)
        {
            // The context is ignored. Any non-empty selected text counts, and a failed read
            // returns null, which counts as no selection.
            return !string.IsNullOrEmpty(ReadSelection(out _));
        }

        public override int GetCursorPosition()
        {
            // This value is -1 when the offset can't be read.
            return SelectionEnd;
        }

        public override void SetCursorPosition(int index)
        {
            SelectText(index, 0);
        }

        public override void SelectText(int startIndex, int length)
        {
            try
            {
                var range = GetTextPattern().DocumentRange.Clone();
                // Collapses the whole document range to its start, moves it forward startIndex
                // characters, then widens its end by length, so length 0 leaves a bare caret.
                // Example: startIndex 6 and length 5 in "hello world" select "world".
                range.MoveEndpointByRange(TextPatternRangeEndpoint.End, range, TextPatternRangeEndpoint.Start);
                range.Move(TextUnit.Character, startIndex);
                range.MoveEndpointByUnit(TextPatternRangeEndpoint.End, TextUnit.Character, length);
                range.Select();
            }
            catch (Exception exc)
            {
                Logger.LogExeption(exc, exc.Message);
            }
        }

        public override void ClearSelection(SelectionBoundary selectionBoundary)
        {
            // Collapses onto the chosen boundary of the current selection. A failed offset read
            // passes -1 on to SelectText.
            SetCursorPosition(selectionBoundary == SelectionBoundary.Start ? SelectionStart : SelectionEnd);
        }

        /// <summary>
        /// Applies when the focused element has a text pattern. The check runs in a method of its
        /// own, so that where UI Automation is missing the failure to load it is caught here.
        /// </summary>
        public override bool TryParse()
        {
            try
            {
                return HasTextPattern();
            }
            catch (Exception exc)
            {
                Logger.LogExeption(exc, exc.Message);
                return false;
            }
        }

        private static bool HasTextPattern()
        {
            return GetTextPattern() != null;
        }
    }
}
