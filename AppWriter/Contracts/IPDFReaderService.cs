/*
 * Declares a WCF service contract for working with a text buffer by character index. It covers
 * reading the selection and the text around the caret, moving the caret and selection, inserting
 * and replacing text, and checks on what the connected text allows.
 */
using System.ServiceModel;
using AppWriter;
using AppWriter.Readers;
using AppWriter.NLP;

namespace AppWriter.Contracts
{
    [ServiceContract]
    public interface IPDFReaderService
    {
        [OperationContract]
        bool IsConnected();
        [OperationContract]
        int GetSelectionStart();
        [OperationContract]
        int GetSelectionEnd();
        [OperationContract]
        bool HasSelection();
        /// <summary>
        /// Returns only the selected string, with no sentence list and no selection context
        /// argument.
        /// </summary>
        [OperationContract]
        string ReadSelection();
        [OperationContract]
        void SelectText(int startIndex, int length);
        [OperationContract]
        void ClearSelection(SelectionBoundary selectionBoundary);
        [OperationContract]
        string ReadFromCaret(int charactersAfter);
        [OperationContract]
        string ReadToCaret(int charactersBefore);
        [OperationContract]
        int GetCursorPosition();
        [OperationContract]
        void SetCursorPosition(int index);
        [OperationContract]
        void InsertText(int index, string text);
        [OperationContract]
        void ReplaceText(int startIndex, int length, string replacement);
        [OperationContract]
        bool TryParse();
        [OperationContract]
        bool CanSelect();
        [OperationContract]
        bool HasCursor();
        [OperationContract]
        bool CanEdit();
    }
}
