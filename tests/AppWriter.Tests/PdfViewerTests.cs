using System.IO;
using System.Linq;
using System.Threading;

using AppWriter.PDFReader;
using Xunit;

namespace AppWriter.Tests
{
    public partial class PdfTests
    {
        /// <summary>
        /// Whether a process runs with the file on its command line. The viewer runs under Mono
        /// here, so it is found by its command line in /proc rather than by its name.
        /// </summary>
        private static bool ViewerRunning(string file)
        {
            return Directory.GetDirectories("/proc").Any(dir =>
            {
                try
                {
                    return File.ReadAllText(Path.Combine(dir, "cmdline")).Contains(file);
                }
                catch (IOException)
                {
                    return false;
                }
            });
        }

        [Fact]
        public void PDFReaderInstanceManager_OpensAProtectedPdfInTheViewer_WhichStaysOpenUntilCloseReaders()
        {
            var pdf = MakePdf("view.pdf", "s3cret", "a page");

            PDFReaderInstanceManager.OpenDocument(pdf, "s3cret");
            // The viewer ends at once when it cannot open the document.
            Thread.Sleep(2000);
            Assert.True(ViewerRunning(pdf));

            Assert.True(PDFReaderInstanceManager.CloseReaders(true));
            Assert.False(ViewerRunning(pdf));
        }
    }
}
