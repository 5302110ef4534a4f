using AppWriter.NLP;
using System.Collections.Generic;

namespace AppWriter.Readers
{
    /// <summary>
    /// Exposes methods for manipulating text.
    /// </summary>
    public interface IInternalTextBox
    {
        /// <summary>
        /// Gets the index in the text immediately after the current selection.
        /// </summary>
        int SelectionEnd { get; }

        /// <summary>
        /// Gets the index in the text at the start of the current selection.
        /// </summary>
        int SelectionStart { get; }

        /// <summary>
        /// Gets a value indicating whether text is selected.
        /// </summary>
        /// <param name="hasSelectionContext">Indicates to the adapter how the method is called.</param>
        /// <returns>True if text is selected.</returns>
        bool HasSelection(HasSelectionContext hasSelectionContext);

        /// <summary>
        /// Gets the text within the current selection.
        /// </summary>
        /// <returns>The current selection.</returns>
        string ReadSelection(out List<Sentence> sentences);

        /// <summary>
        /// Sets the selection to the specified range.
        /// </summary>
        /// <param name="startIndex">The index at which to start the selection.</param>
        /// <param name="length">The number of characters to select.</param>
        void SelectText(int startIndex, int length);

        /// <summary>
        /// Sets selection to end of current selection.
        /// </summary>
        /// <param name="selectionBoundary">The boundary in selection to clear.</param>
        void ClearSelection(SelectionBoundary selectionBoundary);

        /// <summary>
        /// Gets text after the caret.
        /// </summary>
        /// <param name="charactersAfter">The number of characters after the caret to get.</param>
        /// <returns>The text after the caret.</returns>
        string ReadFromCaret(int charactersAfter, out List<Sentence> sentences);

        /// <summary>
        /// Gets text before the caret.
        /// </summary>
        /// <param name="charactersBefore">The number of characters before the caret to get.</param>
        /// <returns>The text before the caret.</returns>
        string ReadToCaret(int charactersBefore);

        /// <summary>
        /// Gets the current position of the cursor.
        /// The position can be changed by calling {SetCursorPosition}
        /// </summary>
        /// <returns>The current position of the cursor.</returns>
        int GetCursorPosition();

        /// <summary>
        /// Places the cursor at the specified index.
        /// </summary>
        /// <param name="index">The index at which to place the cursor.</param>
        void SetCursorPosition(int index);

        /// <summary>
        /// Inserts the specified text at the specified index.
        /// </summary>
        /// <param name="index">The index at which to insert the given text.</param>
        /// <param name="text">The text to insert.</param>
        void InsertText(int index, string text);

        /// <summary>
        /// Replaces the text in the specified range with the specified replacement text.
        /// </summary>
        /// <param name="startIndex">The index of the start of the range of text to replace.</param>
        /// <param name="length">The length of the range of the text to replace.</param>
        /// <param name="replacement">The text to insert at the specified position.</param>
        void ReplaceText(int startIndex, int length, string replacement);
    }
}
