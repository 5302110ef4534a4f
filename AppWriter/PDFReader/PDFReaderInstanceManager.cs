using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using AppWriter.Helpers;

namespace AppWriter.PDFReader
{
    /// <summary>
    /// Opens documents in the program's PDF viewer, PdfViewer.exe beside AppWriter.exe, one
    /// viewer process per document, and closes the viewers. A viewer is started with the file and
    /// the password and stays open until its standard input is closed.
    /// </summary>
    public static class PDFReaderInstanceManager
    {
        private static readonly string ViewerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PdfViewer.exe");

        /// <summary>
        /// How long CloseReaders waits for each viewer to end, in milliseconds.
        /// </summary>
        private const int CloseTimeout = 5000;

        private static readonly List<Process> _readers = new List<Process>();

        private static AppWriterService _service;

        public static void SetAppWriterService(AppWriterService service)
        {
            _service = service;
        }

        public static void OpenDocument(string path, string password)
        {
            Logger.Log("Opening " + path + " in the PDF viewer.");
            var reader = Process.Start(new ProcessStartInfo(ViewerPath, Quote(path) + " " + Quote(password ?? ""))
            {
                UseShellExecute = false,
                RedirectStandardInput = true
            });
            lock (_readers)
            {
                _readers.Add(reader);
            }
        }

        /// <summary>
        /// Asks every viewer to close. With waitForExit it waits for each; returns true when no
        /// viewer is left open.
        /// </summary>
        public static bool CloseReaders(bool waitForExit)
        {
            lock (_readers)
            {
                foreach (var reader in _readers)
                {
                    if (!reader.HasExited)
                    {
                        reader.StandardInput.Close();
                    }
                }
                foreach (var reader in _readers.ToArray())
                {
                    if (waitForExit ? reader.WaitForExit(CloseTimeout) : reader.HasExited)
                    {
                        _readers.Remove(reader);
                        reader.Dispose();
                    }
                }
                return _readers.Count == 0;
            }
        }

        public static void Close()
        {
            CloseReaders(false);
            _service = null;
        }

        private static string Quote(string argument)
        {
            return "\"" + argument.Replace("\"", "\\\"") + "\"";
        }
    }
}
