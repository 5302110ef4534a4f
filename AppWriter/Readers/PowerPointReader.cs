/*
 * Reads and edits the text of the slide shown in a running PowerPoint window through its COM
 * object model, reached late-bound via BindingWrapper. The constructor finds a child pane window,
 * gets the Application object from it and calls ParseDocument. ParseDocument flattens every text
 * frame of the shown slide into one string and records where each frame starts and where the caret
 * falls. Reads use those cached strings, while selection and edit methods reparse first. They then
 * map a flat index back to a frame and a 1-based character offset, act on it, and reparse so
 * offsets match the new text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Automation;
using AppWriter.Helpers;
using AppWriter.Interop;
using AppWriter.Extensions;
using AppWriter.NLP;

namespace AppWriter.Readers
{
    public class PowerPointReader : Reader
    {
        [DllImport("Oleacc.dll")]
        private static extern int AccessibleObjectFromWindow(IntPtr hWnd, uint dwObjectID, byte[] riid, out IPowerPointWindow ptr);

        [DllImport("User32.dll")]
        public static extern bool EnumChildWindows(IntPtr hWndParent, EnumChildCallback lpEnumFunc, ref IntPtr lParam);

        public delegate bool EnumChildCallback(IntPtr hWnd, ref IntPtr lParam);

        /// <summary>
        /// One entry per text frame, in the order ParseDocument appends them, so StartIndex rises
        /// along the list; the LastOrDefault lookups below depend on that order to find the frame
        /// that holds a flat index.
        /// </summary>
        private List<TextRangeIndex> _textFrameIndices = new List<TextRangeIndex>();

        private object _powerPointApp;

        /// <summary>
        /// Flat index of the caret within _text, set by ParseDocument when it reaches the frame
        /// holding the caret.
        /// </summary>
        private int _caretPosition;
        /// <summary>
        /// Every collected frame's text, each followed by ".\n", rebuilt from scratch on each
        /// parse.
        /// </summary>
        private string _text;
        private string _preCaretText;
        private string _postCaretText;

        private int _addedIndex;

        protected override bool _hasCursor { get; set; } = true;

        protected override bool _canSelect { get; set; } = true;

        protected override bool _canEdit { get; set; } = true;

        /// <summary>
        /// Comes from the cached parse, not a live query, so it is only as current as the last
        /// ParseDocument call.
        /// </summary>
        public override int SelectionStart
        {
            get
            {
                if (_powerPointApp == null)
                    return -1;

                // ParseDocument sets HasCaret on the caret frame and on every frame after it, so
                // the first match is the frame that really holds the caret.
                var selectedTextRangeIndex = _textFrameIndices.Where(x => x.HasCaret).FirstOrDefault();

                if (selectedTextRangeIndex == null)
                    return -1;

                // Example: a frame starting at 7 with CaretIndex 2 gives 9.
                return selectedTextRangeIndex.StartIndex + selectedTextRangeIndex.CaretIndex;
            }
        }

        /// <summary>
        /// Adds the live length of the selected text range to the cached SelectionStart, so the end
        /// is right only while the parse matches the document.
        /// </summary>
        public override int SelectionEnd
        {
            get
            {
                if (_powerPointApp == null)
                    return -1;

                var range = GetRange();
                if (range == null)
                    return -1;

                try
                {
                    var length = (int)BindingWrapper.GetProperty(range, "Length");
                    return SelectionStart + length;
                }
                catch (Exception ex)
                {
                    Logger.LogExeption(ex, ex.Message);
                    return -1;
                }
            }
        }

        /// <summary>
        /// If no pane or no Application object is found, _powerPointApp stays null, and every
        /// public member then returns its empty value (-1, null or false) or does nothing.
        /// </summary>
        public PowerPointReader(IntPtr hWnd) : base(hWnd)
        {
            IntPtr hPowerPointWindow = IntPtr.Zero;
            EnumChildCallback enumProc = EnumChildProc;

            // EnumChildProc writes the chosen child handle into hPowerPointWindow through the ref
            // parameter.
            EnumChildWindows(_hWnd, enumProc, ref hPowerPointWindow);

            if (hPowerPointWindow != IntPtr.Zero)
            {
                _powerPointApp = GetApplication(hPowerPointWindow);

                if (_powerPointApp != null)
                {
                    ParseDocument();
                }
            }
        }

        /// <summary>
        /// Keeps the latest "mdiClass" child it sees but keeps enumerating, and stops at the first
        /// "paneClassDC" child. The result is the first pane, or else the last MDI window met
        /// before enumeration ends.
        /// </summary>
        private static bool EnumChildProc(IntPtr hWndChild, ref IntPtr lParam)
        {
            var classNameBuffer = new StringBuilder(128);

            // The 128-character buffer is enough for the two class names compared below.
            WinApi.GetClassName(hWndChild, classNameBuffer, classNameBuffer.Capacity);
            var className = classNameBuffer.ToString();

            if (className == "mdiClass")
            {
                lParam = hWndChild;
                return true;
            }
            else if (className == "paneClassDC")
            {
                lParam = hWndChild;
                return false;
            }
            else
                return true;
        }

        /// <summary>
        /// Asks the window for its native object model and reads its Application property by
        /// reflection; any failure is logged and yields null.
        /// </summary>
        private object GetApplication(IntPtr hPowerPointWindow)
        {
            try
            {
                Guid iid = new Guid("{00020400-0000-0000-C000-000000000046}");

                IPowerPointWindow powerPointWindow;          

                //Get the PowerPoint window object
                int lResult = AccessibleObjectFromWindow(hPowerPointWindow, WinApi.OBJID_NATIVEOM, iid.ToByteArray(), out powerPointWindow);

                // A negative result is a failed call, and null is returned.
                if (lResult >= 0)
                {
                    //Get the PowerPoint application object
                    return powerPointWindow.GetType().InvokeMember("Application",
                        BindingFlags.GetProperty, null, powerPointWindow, null);
                }
            }
            catch (Exception ex)
            {
                Logger.LogExeption(ex, ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Returns the first selected shape, or the selection's TextRange if there is no shape
        /// range, and reports the slide shown in the view through slide. The ActiveWindow, View and
        /// Slide reads are outside the try, so their exceptions reach the caller.
        /// </summary>
        private object GetShape(out object slide)
        {
            slide = null;

            if (_powerPointApp == null)
                return null;

            var activeWindow = BindingWrapper.GetProperty(_powerPointApp, "ActiveWindow");
            var selection = BindingWrapper.GetProperty(activeWindow, "Selection");
            var view = BindingWrapper.GetProperty(activeWindow, "View");
            slide = BindingWrapper.GetProperty(view, "Slide");

            try
            {
                var shapeRange = BindingWrapper.GetProperty(selection, "ShapeRange");
                // COM collections here are 1-based, so index 1 is the first selected shape.
                return BindingWrapper.GetProperty(shapeRange, "Item", new object[] { 1 }); //parameters - indexes in array
            }
            catch (Exception ex)
            {
                Logger.LogExeption(ex, ex.Message);
            }

            try
            {
                return BindingWrapper.GetProperty(selection, "TextRange");
            }
            catch (Exception ex)
            {
                Logger.LogExeption(ex, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Gives the live TextRange of the current selection, or null if the app is missing or the
        /// call throws.
        /// </summary>
        private object GetRange()
        {
            if (_powerPointApp == null)
                return null;

            try
            {
                var activeWindow = BindingWrapper.GetProperty(_powerPointApp, "ActiveWindow");
                var selection = BindingWrapper.GetProperty(activeWindow, "Selection");
                return BindingWrapper.GetProperty(selection, "TextRange");
            }
            catch (Exception ex)
            {
                Logger.LogExeption(ex, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The fields are reset before the try, so after a failure part way through they keep
        /// whatever text was gathered up to that point.
        /// </summary>
        private void ParseDocument()
        {
            if (_powerPointApp == null)
                return;

            _text = "";
            _preCaretText = "";
            _postCaretText = "";

            _textFrameIndices.Clear();

            try
            {
                var presentation = BindingWrapper.GetProperty(_powerPointApp, "ActivePresentation");
                var slides = BindingWrapper.GetProperty(presentation, "Slides");
                var slideCount = (int)BindingWrapper.GetProperty(slides, "Count");

                object slide;
                var shape = GetShape(out slide);

                bool caretFound = false;

                // Every slide is walked, but the test below keeps only shapes on the slide the
                // view shows.
                for (int i = 1; i <= slideCount; i++)
                {
                    var slideItem = BindingWrapper.GetProperty(slides, "Item", new object[] { i });
                    var shapes = BindingWrapper.GetProperty(slideItem, "Shapes");
                    var shapeCount = (int)BindingWrapper.GetProperty(shapes, "Count");

                    for (int j = 1; j <= shapeCount; j++)
                    {
                        var shapeItem = BindingWrapper.GetProperty(shapes, "Item", new object[] { j });

                        // Skips shapes on other slides and shapes whose HasTextFrame is anything
                        // but msoTrue.
                        if (slide != slideItem || (MsoTriState)BindingWrapper.GetProperty(shapeItem, "HasTextFrame") != MsoTriState.msoTrue)
                            continue;

                        var textFrame = BindingWrapper.GetProperty(shapeItem, "TextFrame");
                        var textRange = BindingWrapper.GetProperty(textFrame, "TextRange");
                        var text = (string)BindingWrapper.GetProperty(textRange, "Text");

                        var caretIndex = -1;

                        // Matches only when GetShape returned this same shape object, which is
                        // what marks the frame holding the caret.
                        if (shape == shapeItem)
                        {
                            // Stays true for all later frames too, which is why later
                            // TextRangeIndex entries also carry HasCaret.
                            caretFound = true;

                            //caret location in the ppt document
                            caretIndex = (int)BindingWrapper.GetProperty(GetRange(), "Start") - 1;

                            // Example: an earlier frame "Title" makes _text "Title.\n" (7 chars).
                            // With Start 3 in this frame, caretIndex is 2, _caretPosition is 9 and
                            // _preCaretText is "Title.\nBo" for a frame reading "Body".
                            _caretPosition = caretIndex + _text.Length;
                            _preCaretText = _text + text.Substring(0, (caretIndex + _addedIndex));
                        }

                        // The start offset is taken before appending, so it points at this frame's
                        // first character in _text.
                        _textFrameIndices.Add(new TextRangeIndex(_text.Length, textRange, caretFound, caretIndex));

                        // The ".\n" suffix adds two characters per frame, so each frame starts two
                        // characters past the end of the previous frame's text.
                        _text = _text + text + ".\n";
                    }
                }

                //notes
                if (!caretFound)
                {
                    object type = null;
                    bool activeShapeNotFound = false;

                    // Reading Type from what GetShape returned tells whether the selection is a
                    // slide shape. A DISP_E_UNKNOWNNAME failure means it is not, and the caret is
                    // taken to be in the notes.
                    try
                    {
                        type = BindingWrapper.GetProperty(shape, "Type");
                    }
                    catch(System.Runtime.InteropServices.COMException ex)
                    {
                        Logger.LogExeption(ex, ex.Message);

                        if (ex.Message.Contains("DISP_E_UNKNOWNNAME"))
                        {
                            activeShapeNotFound = true;
                        }
                    }

                    if (activeShapeNotFound)
                    {
                        for (int i = 1; i <= slideCount; i++)
                        {
                            var slideItem = BindingWrapper.GetProperty(slides, "Item", new object[] { i });

                            if (slide == slideItem)
                            {
                                var notesPage = BindingWrapper.GetProperty(slideItem, "NotesPage");
                                var shapes = BindingWrapper.GetProperty(notesPage, "Shapes");
                                var shapeCount = (int)BindingWrapper.GetProperty(shapes, "Count");

                                // The loop stops at shapeCount - 1, so the last notes-page shape
                                // is never read.
                                for (int j = 1; j <= shapeCount - 1; j++)
                                {
                                    var shapeItem = BindingWrapper.GetProperty(shapes, "Item", new object[] { j });
                                    var hasTextFrame = (MsoTriState)BindingWrapper.GetProperty(shapeItem, "HasTextFrame");

                                    if (hasTextFrame != MsoTriState.msoTrue)
                                        continue;

                                    var textFrame = BindingWrapper.GetProperty(shapeItem, "TextFrame");
                                    var textRange = BindingWrapper.GetProperty(textFrame, "TextRange");
                                    var text = (string)BindingWrapper.GetProperty(textRange, "Text");

                                    var caretIndex = -1;

                                    // Every notes text frame found here is treated as holding the
                                    // caret, and each recomputes caretIndex from the live
                                    // selection.
                                    caretFound = true;

                                    //caret location in the ppt document
                                    caretIndex = (int)BindingWrapper.GetProperty(GetRange(), "Start") - 1;

                                    _caretPosition = caretIndex + _text.Length;
                                    _preCaretText = _text + text.Substring(0, (caretIndex + _addedIndex));

                                    _textFrameIndices.Add(new TextRangeIndex(_text.Length, textRange, caretFound, caretIndex));

                                    _text = _text + text + ".\n";
                                }
                            }
                        }
                    }
                }

                // If no caret was found, _preCaretText is still empty and the whole text counts as
                // after the caret.
                _postCaretText = _text.Substring(_preCaretText.Length);
            }
            catch (Exception ex)
            {
                Logger.LogExeption(ex, ex.Message);
            }
        }

        /// <summary>
        /// Returns up to charactersBefore characters ending at the caret, taken from the cached
        /// parse.
        /// </summary>
        public override string ReadToCaret(int charactersBefore)
        {
            if (_powerPointApp == null)
                return null;

            return FixText(_preCaretText.Right(charactersBefore));
        }

        /// <summary>
        /// Reads from the cached text after the caret; sentences is always null here.
        /// </summary>
        public override string ReadFromCaret(int charactersAfter, out List<Sentence> sentences)
        {
            sentences = null;

            if (_powerPointApp == null)
                return null;

            return FixText(_postCaretText.Left(charactersAfter));
        }

        /// <summary>
        /// Unlike the caret reads, this queries the live selection text rather than the cache.
        /// </summary>
        public override string ReadSelection(out List<Sentence> sentences)
        {
            sentences = null;

            if (_powerPointApp == null)
                return null;

            try
            {
                var sel = BindingWrapper.GetProperty(GetRange(), "Text");
                return FixText((string)sel);
            }
            catch (Exception ex)
            {
                Logger.LogExeption(ex, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Gives the selection end, so with a selection the cursor counts as sitting after it.
        /// </summary>
        public override int GetCursorPosition()
        {
            if (_powerPointApp == null)
                return -1;

            return SelectionEnd;
        }

        /// <summary>
        /// Reparses first so the frame offsets match the document before a flat index is mapped to
        /// a frame.
        /// </summary>
        public override void SetCursorPosition(int index)
        {
            if (_powerPointApp == null)
                return;

            try
            {
                ParseDocument();

                // The last frame starting at or before index is the one that contains it, given
                // the ascending StartIndex order.
                var range = _textFrameIndices.Where(x => x.StartIndex <= index).LastOrDefault();
                if (range == null)
                    return;

                // Goes up the Parent chain from TextRange to TextFrame to Shape so the shape can
                // be selected before its characters.
                var textRange = BindingWrapper.GetProperty(range.TextRange, "Parent");
                var textFrame = BindingWrapper.GetProperty(textRange, "Parent");
                var shape = BindingWrapper.GetProperty(textFrame, "Parent");

                BindingWrapper.InvokeMethod(shape, "Select");

                // Converts to a 1-based offset within the frame; for index 9 in a frame starting
                // at 7, start is 3.
                int start = (index - range.StartIndex) + 1;

                // A zero-length Characters range places the caret without selecting any text.
                var characters = BindingWrapper.InvokeMethod(range.TextRange, "Characters", new object[] { start, 0 });

                if (characters != null)
                {
                    BindingWrapper.InvokeMethod(characters, "Select");
                }

                // Reparses so the cached caret and texts reflect the new position.
                ParseDocument();
            }
            catch (Exception ex)
            {
                Logger.LogExeption(ex, ex.Message);
            }
        }

        /// <summary>
        /// hasSelectionContext is not used; only the live selection length decides the result.
        /// </summary>
        public override bool HasSelection(HasSelectionContext hasSelectionContext)
        {
            if (_powerPointApp == null)
                return false;

            try
            {
                var selLength = (int)BindingWrapper.GetProperty(GetRange(), "Length");

                return selLength != 0;
            }
            catch (Exception ex)
            {
                Logger.LogExeption(ex, ex.Message);
                return false;
            }
        }

        public override void SelectText(int startIndex, int length)
        {
            if (_powerPointApp == null)
                return;

            try
            {
                ParseDocument();

                // The start and end indices are each mapped to a frame the same way
                // SetCursorPosition does.
                var range = _textFrameIndices.Where(x => x.StartIndex <= startIndex).LastOrDefault();
                var rangeEnd = _textFrameIndices.Where(x => x.StartIndex <= startIndex + length).LastOrDefault();

                if (range == null || rangeEnd == null)
                    return;

                // A selection spanning two text frames cannot be made with one Characters range,
                // so nothing is selected.
                if (range != rangeEnd)
                    return;

                var textRange = BindingWrapper.GetProperty(range.TextRange, "Parent");
                var textFrame = BindingWrapper.GetProperty(textRange, "Parent");
                var shape = BindingWrapper.GetProperty(textFrame, "Parent");

                BindingWrapper.InvokeMethod(shape, "Select");

                // Example: startIndex 8 with length 3 in a frame starting at 7 selects
                // Characters(2, 3).
                int start = (startIndex - range.StartIndex) + 1;

                var characters = BindingWrapper.InvokeMethod(range.TextRange, "Characters", new object[] { start, length });

                if (characters != null)
                {
                    BindingWrapper.InvokeMethod(characters, "Select");
                }

                ParseDocument();
            }
            catch (Exception ex)
            {
                Logger.LogExeption(ex, ex.Message);
            }
        }

        /// <summary>
        /// There is no _powerPointApp check here because GetRange returns null without an app, and
        /// the method then returns.
        /// </summary>
        public override void ClearSelection(SelectionBoundary selectionBoundary)
        {
            try
            {
                var range = GetRange();
                if (range == null)
                    return;

                if (selectionBoundary == SelectionBoundary.Start)
                {
                    // Characters(1, 0) is an empty range before the first selected character,
                    // which collapses the selection to its start.
                    range = BindingWrapper.InvokeMethod(range, "Characters", new object[] { 1, 0 });
                    //select
                    if (range != null)
                    {
                        BindingWrapper.InvokeMethod(range, "Select");
                    }
                }
                else
                {
                    var length = (int)BindingWrapper.GetProperty(range, "Length");
                    // Position length + 1 is just past the last selected character, which
                    // collapses the selection to its end.
                    range = BindingWrapper.InvokeMethod(range, "Characters", new object[] { (length + 1), 0 });
                    //select
                    if (range != null)
                    {
                        BindingWrapper.InvokeMethod(range, "Select");
                    }
                }

                ParseDocument();
            }
            catch (Exception ex)
            {
                Logger.LogExeption(ex, ex.Message);
            }
        }

        /// <summary>
        /// Writes text into an empty range at the mapped position, so nothing existing is
        /// overwritten and no selection changes.
        /// </summary>
        public override void InsertText(int index, string text)
        {
            if (_powerPointApp == null)
                return;

            try
            {
                ParseDocument();

                var range = _textFrameIndices.Where(x => x.StartIndex <= index).LastOrDefault();
                if (range == null)
                    return;

                // The same 1-based conversion as in SetCursorPosition; index 7 in a frame starting
                // at 7 gives 1, the frame's first character.
                int start = (index - range.StartIndex) + 1;

                var characters = BindingWrapper.InvokeMethod(range.TextRange, "Characters", new object[] { start, 0 });
                BindingWrapper.SetProperty(characters, "Text", text);

                ParseDocument();
            }
            catch (Exception ex)
            {
                Logger.LogExeption(ex, ex.Message);
            }
        }

        /// <summary>
        /// Only the start index picks the frame. A length running past that frame's end is passed
        /// to Characters unchanged.
        /// </summary>
        public override void ReplaceText(int startIndex, int length, string replacement)
        {
            if (_powerPointApp == null)
                return;

            try
            {
                ParseDocument();

                var range = _textFrameIndices.Where(x => x.StartIndex <= startIndex).LastOrDefault();
                if (range == null)
                    return;

                int start = (startIndex - range.StartIndex) + 1;

                // Setting Text on a range of length characters replaces them with replacement,
                // which may be longer or shorter.
                var characters = BindingWrapper.InvokeMethod(range.TextRange, "Characters", new object[] { start, length });
                BindingWrapper.SetProperty(characters, "Text", replacement);

                // The reparse is needed because the replacement can shift the start of every later
                // frame.
                ParseDocument();
            }
            catch (Exception ex)
            {
                Logger.LogExeption(ex, ex.Message);
            }
        }

        /// <summary>
        /// Turns "\r\n" and lone "\r" into "\n", drops character 7, turns character 12 into "\n"
        /// and swaps the curly apostrophe for a straight one.
        /// </summary>
        private string FixText(string text)
        {
            // "\r\n" is folded first so the next line does not turn it into two newlines.
            text = text.Replace("\r\n", "\r");
            text = text.Replace("\r", "\n");
            text = text.Replace(((char)7).ToString(), "");
            text = text.Replace(((char)12).ToString(), "\n"); //page break
            text = text.Replace("’", "'");

            return text;
        }
    }
}
