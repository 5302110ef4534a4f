/*
 * Reads and edits the text of a Word document window through Word's automation object model,
 * reached via Oleacc and late-bound calls. The constructor walks the child windows for one of
 * class _WwG. Only if the focused UI Automation element has that same class does it ask Oleacc for
 * the window's native object and take its Application property. Every read and edit then fetches
 * Selection.Range, moves it with SetRange and reads or sets its Text, so positions are character
 * offsets in the active document. When no application object was obtained, the reads return -1,
 * null or false, so the base TryParse fails.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using AppWriter.Interop;
using AppWriter.NLP;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Automation;
using AppWriter.Helpers;
using Guid = System.Guid;

namespace AppWriter.Readers
{
    public class WordReader : Reader
    {
        [DllImport("Oleacc.dll")]
        private static extern int AccessibleObjectFromWindow(IntPtr hWnd, UInt32 dwObjectID, byte[] riid, out IWordWindow ptr);

        public delegate bool EnumChildCallback(IntPtr hWnd, ref IntPtr lParam);
        [DllImport("User32.dll")]
        public static extern bool EnumChildWindows(IntPtr hWndParent, EnumChildCallback lpEnumFunc, ref IntPtr lParam);

        private object _wordApp;

        public WordReader(IntPtr hWnd) : base(hWnd)
        {
            IntPtr hWordWindow = IntPtr.Zero;
            EnumChildCallback cb = new EnumChildCallback(EnumChildProc);

            // EnumChildProc stores the first matching child in hWordWindow and stops the walk; the
            // handle stays zero when no child matches.
            EnumChildWindows(_hWnd, cb, ref hWordWindow);

            if (hWordWindow != IntPtr.Zero)
			{
                var element = AutomationElement.FocusedElement;

                // Also requires the focus to be in that class of pane, so a window whose focus is
                // elsewhere leaves _wordApp null.
                if (element?.Current.ClassName == "_WwG")
				{
					_wordApp = GetApplication(hWordWindow);
				}
			}
        }

        private static bool EnumChildProc(IntPtr hWndChild, ref IntPtr lParam)
        {
			var buf = new StringBuilder(128);
			WinApi.GetClassName(hWndChild, buf, 128);

			// Returning false ends EnumChildWindows early, and lParam carries the handle back to
			// the constructor through the ref argument.
			if (buf.ToString() == "_WwG")
			{
                lParam = hWndChild;
				return false;
			}


			return true;
		}

		private object GetApplication(IntPtr hWordWindow)
		{
			try
			{
				Guid guid = new Guid("{00020400-0000-0000-C000-000000000046}");

                // Asks for the window's native object model using the interface identified by the
                // GUID above; the result is then queried late-bound for Application.
                int hr = AccessibleObjectFromWindow(hWordWindow, WinApi.OBJID_NATIVEOM, guid.ToByteArray(), out IWordWindow wordWindow);

                // A negative HRESULT is a failure, so wordWindow is not used then.
                if (hr >= 0)
				{

					return wordWindow.GetType().InvokeMember("Application", BindingFlags.GetProperty, null, wordWindow, null);
				}

			} catch (Exception exc)
			{
				Logger.LogExeption(exc, exc.Message);
			}

            return null;
		}


		public override int SelectionStart { 
            get 
            { 
	            if (_wordApp == null)
					return -1;

				try
				{
					return (int)BindingWrapper.GetProperty(GetRange(), "Start");
				}
				catch (Exception exc)
				{
					Logger.LogExeption(exc, exc.Message);
					return -1;
				}
			} 
        }

        public override int SelectionEnd { 
            get 
            { 
	            if (_wordApp == null)
					return -1;

				try
				{
					return (int)BindingWrapper.GetProperty(GetRange(), "End");
				}
				catch (Exception exc)
				{
					Logger.LogExeption(exc, exc.Message);
					return -1;
				}
			} 
        }

        /// <summary>
        /// These flags are fixed true even when _wordApp is null; the read methods handle that case
        /// themselves.
        /// </summary>
        protected override bool _hasCursor { get; set; } = true;
        protected override bool _canSelect { get; set; } = true;
        protected override bool _canEdit { get; set; } = true;

        /// <summary>
        /// Returns null when Selection or its Range cannot be read.
        /// </summary>
        private object GetRange()
		{
			try
			{
				var selection = BindingWrapper.GetProperty(_wordApp, "Selection");
				return BindingWrapper.GetProperty(selection, "Range");
			}
			catch (Exception exc) 
			{
				Logger.LogExeption(exc, exc.Message);

				return null;
			}
		}

		private object GetActiveDocumentContent()
		{
			try
			{
				var activeDocument = BindingWrapper.GetProperty(_wordApp, "ActiveDocument");
				return BindingWrapper.GetProperty(activeDocument, "Content");
			}
			catch (Exception exc)
			{
				Logger.LogExeption(exc, exc.Message);

				return null;
			}
		}

        /// <summary>
        /// Reads up to charactersBefore characters ending at the selection start, clamped at the
        /// document start. For example, a selection start of 30 with 100 requested reads 0..30. A
        /// caret at 0 returns an empty string without moving the range.
        /// </summary>
        public override string ReadToCaret(int charactersBefore)
        {
	        if (_wordApp == null)
				return null;

			try
			{
				var range = GetRange();

				int end = (int)BindingWrapper.GetProperty(range, "Start");
				int start = Math.Max(0, end - charactersBefore);

				if (end == start) return "";

				BindingWrapper.InvokeMethod(range, "SetRange", start, end);

				var text = (string)BindingWrapper.GetProperty(range, "Text");
				text = FixText(text);

				return text;

			} catch (Exception exc)
			{
				Logger.LogExeption(exc, exc.Message);

				return null;
			}
        }

        public override string ReadFromCaret(int charactersAfter, out List<Sentence> sentences)
        {
			sentences = null;

	        if (_wordApp == null)
				return null;

			try
			{
                string text = "";

                var range = GetRange();

                // Caps the request at one million so start + charactersAfter cannot overflow for a
                // caller passing int.MaxValue. The end is also clamped to the end of the document
                // content.
                charactersAfter = Math.Min(1000000, charactersAfter);

                int start = (int)BindingWrapper.GetProperty(range, "End");
                int end = Math.Min(start + charactersAfter, (int)BindingWrapper.GetProperty(GetActiveDocumentContent(), "End"));

                if (start == end) return "";

                BindingWrapper.InvokeMethod(range, "SetRange", start, end);

                text = (string)BindingWrapper.GetProperty(range, "Text");
                text = FixText(text);

				// After FixText every line break is \n, and trailing ones are stripped.
				while(text.EndsWith("\r") || text.EndsWith("\n")) 
					text = text.Substring(0, text.Length - 1);

				return text;
            }
			catch (Exception exc)
			{
				Logger.LogExeption(exc, exc.Message);

				return null;
			}
        }

        /// <summary>
        /// An empty selection yields "" rather than null, so TryParse still counts it as success.
        /// </summary>
        public override string ReadSelection(out List<Sentence> sentences)
        {
			sentences = null;

	        if (_wordApp == null)
				return null;

			try
			{
                var range = GetRange();

                int start = (int)BindingWrapper.GetProperty(range, "Start");
                int end = (int)BindingWrapper.GetProperty(range, "End");

                if (start == end) return "";

                BindingWrapper.InvokeMethod(range, "SetRange", start, end);

                var selectedText = (string)BindingWrapper.GetProperty(range, "Text");

                return FixText(selectedText);
            }
			catch (Exception exc)
			{
				Logger.LogExeption(exc, exc.Message);

				return null;
			}
        }

        /// <summary>
        /// Uses the selection end, so with text selected the cursor counts as after it. A failure
        /// here returns 0.
        /// </summary>
        public override int GetCursorPosition()
        {
	        if (_wordApp == null)
				return -1;

	        try
	        {
				return (int)BindingWrapper.GetProperty(GetRange(), "End");
			}
			catch (Exception exc)
			{
				Logger.LogExeption(exc, exc.Message);

				return 0;
			}
        }

        /// <summary>
        /// Collapses the range to index, selects it so the caret moves, then scrolls the active
        /// window to it.
        /// </summary>
        public override void SetCursorPosition(int index)
        {
			if (_wordApp == null)
				return;

			try
			{
				var range = GetRange();

				BindingWrapper.InvokeMethod(range, "SetRange", index, index);
				BindingWrapper.InvokeMethod(range, "Select");

				var window = BindingWrapper.GetProperty(_wordApp, "ActiveWindow");
				BindingWrapper.InvokeMethod(window, "ScrollIntoView", range);
			}
			catch (Exception exc)
			{
				Logger.LogExeption(exc, exc.Message);
			}
        }

        public override bool HasSelection(HasSelectionContext hasSelectionContext)
        {
			if (_wordApp == null)
				return false;

			try
			{
				var range = GetRange();

				int start = (int)BindingWrapper.GetProperty(range, "Start");
				int end = (int)BindingWrapper.GetProperty(range, "End");

				return start != end;
			}
			catch (Exception exc)
			{
				Logger.LogExeption(exc, exc.Message);

				return false;
			}
		}

        /// <summary>
        /// Selects startIndex up to startIndex + length, then scrolls it into view as
        /// SetCursorPosition does.
        /// </summary>
        public override void SelectText(int startIndex, int length)
        {
	        if (_wordApp == null)
				return;

			try
			{
                Logger.Log($"SelectText {startIndex}, length {length}");

				var range = GetRange();

				BindingWrapper.InvokeMethod(range, "SetRange", startIndex, startIndex + length);
				BindingWrapper.InvokeMethod(range, "Select");

				var window = BindingWrapper.GetProperty(_wordApp, "ActiveWindow");
				BindingWrapper.InvokeMethod(window, "ScrollIntoView", range);
			}
			catch (Exception exc)
			{
				Logger.LogExeption(exc, exc.Message);
			}
        }

        /// <summary>
        /// Moves the caret to the chosen edge of the current selection through SetCursorPosition,
        /// which also scrolls to it.
        /// </summary>
        public override void ClearSelection(SelectionBoundary selectionBoundary)
        {
			try
			{
				var range = GetRange();

				if (selectionBoundary == SelectionBoundary.Start)
				{
					SetCursorPosition((int)BindingWrapper.GetProperty(GetRange(), "Start"));
				} else
				{
					SetCursorPosition((int)BindingWrapper.GetProperty(GetRange(), "End"));
				}
			}
			catch (Exception exc)
			{
				Logger.LogExeption(exc, exc.Message);
			}
		}

        /// <summary>
        /// Setting the text of an empty range at index inserts without replacing anything.
        /// </summary>
        public override void InsertText(int index, string text)
        {
            if (_wordApp == null)
                return;

            try
            {
                var range = GetRange();

                BindingWrapper.InvokeMethod(range, "SetRange", index, index);
                BindingWrapper.SetProperty(range, "Text", text);
            }
            catch (Exception exc)
            {
                Logger.LogExeption(exc, exc.Message);
            }
        }

        /// <summary>
        /// Overwrites the characters from startIndex to startIndex + length; a length of 0 behaves
        /// like InsertText.
        /// </summary>
        public override void ReplaceText(int startIndex, int length, string replacement)
        {
            if (_wordApp == null)
                return;

            try
            {
                var range = GetRange();

                BindingWrapper.InvokeMethod(range, "SetRange", startIndex, startIndex + length);
                BindingWrapper.SetProperty(range, "Text", replacement);
            }
            catch (Exception exc)
            {
                Logger.LogExeption(exc, exc.Message);
            }
		}

        /// <summary>
        /// Normalises the text: CR LF and lone CR both become \n, control character 7 is dropped,
        /// control character 12 becomes \n, and the right single quotation mark becomes an
        /// apostrophe. As a result, the returned length can be shorter than the range it came from.
        /// </summary>
        private string FixText(string text)
        {
			text = text.Replace("\r\n", "\r").Replace("\r", "\n");
			text = text.Replace(((char)7).ToString(), "");
			text = text.Replace(((char)12).ToString(), "\n");
			text = text.Replace("’", "'");

			return text;
		}
    }
}
