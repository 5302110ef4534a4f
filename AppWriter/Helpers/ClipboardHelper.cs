using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace AppWriter.Helpers
{
    public static class ClipboardHelper
    {
        /// <summary>
        /// Copies the selection of the foreground application by sending it Ctrl+C, and returns the
        /// text that reaches the clipboard within timeout milliseconds; null when none does. The
        /// clipboard is emptied first, so an old clipboard text is never taken for the selection.
        /// </summary>
        public static string CopySelected(int timeout)
        {
            string text = null;

            // The clipboard can only be used from a single-threaded apartment.
            var thread = new Thread(() =>
            {
                try
                {
                    Clipboard.Clear();
                    SendKeys.SendWait("^c");

                    var watch = Stopwatch.StartNew();
                    while (!Clipboard.ContainsText() && watch.ElapsedMilliseconds < timeout)
                    {
                        Thread.Sleep(10);
                    }

                    text = Clipboard.ContainsText() ? Clipboard.GetText() : null;
                }
                catch (Exception exc)
                {
                    Logger.LogExeption(exc, exc.Message);
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();

            return text;
        }
    }
}
