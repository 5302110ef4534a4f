using System;
using System.Collections.Generic;
using System.Windows.Controls;
using AppWriter.NLP;
using AppWriter.Readers;

namespace AppWriter.Helpers
{
    /// <summary>
    /// Lets the service read, select and edit one of the program's own text boxes. The box lives
    /// on its window's thread, so every call goes through its dispatcher. The caret counts as the
    /// end of the selection: text before it ends at the selection start, text after it begins at
    /// the selection end.
    /// </summary>
    public class WpfInternalTextBoxReader : IInternalTextBox
    {
        private readonly TextBox _textBox;

        public WpfInternalTextBoxReader(TextBox textBox)
        {
            _textBox = textBox;
        }

        private T Invoke<T>(Func<T> func)
        {
            return _textBox.Dispatcher.Invoke(func);
        }

        private void Invoke(Action action)
        {
            _textBox.Dispatcher.Invoke(action);
        }

        public int SelectionStart { get { return Invoke(() => _textBox.SelectionStart); } }

        public int SelectionEnd { get { return Invoke(() => _textBox.SelectionStart + _textBox.SelectionLength); } }

        public bool HasSelection(HasSelectionContext hasSelectionContext)
        {
            return Invoke(() => _textBox.SelectionLength > 0);
        }

        public string ReadSelection(out List<Sentence> sentences)
        {
            sentences = null;

            return Invoke(() => _textBox.SelectedText);
        }

        public void SelectText(int startIndex, int length)
        {
            Invoke(() => _textBox.Select(startIndex, length));
        }

        public void ClearSelection(SelectionBoundary selectionBoundary)
        {
            Invoke(() => _textBox.Select(selectionBoundary == SelectionBoundary.Start ? _textBox.SelectionStart : _textBox.SelectionStart + _textBox.SelectionLength, 0));
        }

        public string ReadFromCaret(int charactersAfter, out List<Sentence> sentences)
        {
            sentences = null;

            return Invoke(() =>
            {
                var caret = _textBox.SelectionStart + _textBox.SelectionLength;
                return _textBox.Text.Substring(caret, Math.Min(charactersAfter, _textBox.Text.Length - caret));
            });
        }

        public string ReadToCaret(int charactersBefore)
        {
            return Invoke(() =>
            {
                var start = Math.Max(0, _textBox.SelectionStart - charactersBefore);
                return _textBox.Text.Substring(start, _textBox.SelectionStart - start);
            });
        }

        public int GetCursorPosition()
        {
            return SelectionEnd;
        }

        public void SetCursorPosition(int index)
        {
            SelectText(index, 0);
        }

        public void InsertText(int index, string text)
        {
            ReplaceText(index, 0, text);
        }

        public void ReplaceText(int startIndex, int length, string replacement)
        {
            Invoke(() =>
            {
                _textBox.Select(startIndex, length);
                _textBox.SelectedText = replacement;
                _textBox.Select(startIndex + replacement.Length, 0);
            });
        }
    }
}
