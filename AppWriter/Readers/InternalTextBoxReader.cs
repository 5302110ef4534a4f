/*
 * Forwards every reading, selecting and editing call to the program's own text box registered
 * under the window handle, adding no logic of its own. The box is looked up once, in the
 * constructor, so a box registered later is not seen by this instance. TryParse reports whether
 * that lookup succeeded. The other members dereference the box without a check, so they throw
 * NullReferenceException unless TryParse returned true.
 */
using System;
using System.Collections.Generic;
using AppWriter.NLP;

namespace AppWriter.Readers
{
    /// <summary>
    /// Reader over one of the program's own text boxes, found in AppWriterService.InternalTextBoxes
    /// under the window's handle.
    /// </summary>
    public class InternalTextBoxReader : Reader
    {
        private readonly IInternalTextBox _textBox;

        protected override bool _hasCursor { get; set; } = true;
        protected override bool _canSelect { get; set; } = true;
        /// <summary>
        /// Unlike the UI Automation reader, this reader can edit, so InsertText and ReplaceText are
        /// overridden as well.
        /// </summary>
        protected override bool _canEdit { get; set; } = true;

        public InternalTextBoxReader(IntPtr hWnd) : base(hWnd)
        {
            // TryGetValue leaves _textBox null when the handle isn't registered.
            AppWriterService.InternalTextBoxes.TryGetValue(hWnd, out _textBox);
        }

        public override int SelectionStart { get { return _textBox.SelectionStart; } }
        public override int SelectionEnd { get { return _textBox.SelectionEnd; } }

        public override string ReadToCaret(int charactersBefore)
        {
            return _textBox.ReadToCaret(charactersBefore);
        }

        public override string ReadFromCaret(int charactersAfter, out List<Sentence> sentences)
        {
            // Sentences come from the box itself instead of being left null.
            return _textBox.ReadFromCaret(charactersAfter, out sentences);
        }

        public override string ReadSelection(out List<Sentence> sentences)
        {
            return _textBox.ReadSelection(out sentences);
        }

        public override int GetCursorPosition()
        {
            return _textBox.GetCursorPosition();
        }

        public override void SetCursorPosition(int index)
        {
            _textBox.SetCursorPosition(index);
        }

        public override bool HasSelection(HasSelectionContext hasSelectionContext)
        {
            return _textBox.HasSelection(hasSelectionContext);
        }

        public override void SelectText(int startIndex, int length)
        {
            _textBox.SelectText(startIndex, length);
        }

        public override void ClearSelection(SelectionBoundary selectionBoundary)
        {
            _textBox.ClearSelection(selectionBoundary);
        }

        public override void InsertText(int index, string text)
        {
            _textBox.InsertText(index, text);
        }

        public override void ReplaceText(int startIndex, int length, string replacement)
        {
            _textBox.ReplaceText(startIndex, length, replacement);
        }

        public override bool TryParse()
        {
            // Whether this reader applies depends only on the constructor's lookup.
            return _textBox != null;
        }
    }
}
