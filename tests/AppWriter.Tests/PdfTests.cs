/*
 * Tests PDFHelper's page splitting and password checks, and FileHelper's lock and write probes,
 * against files made in a temporary folder that each test class instance creates and deletes.
 * MakePdf uses iTextSharp to write one paragraph per page, encrypting the file when a password is
 * given. Pages and FirstPageContent read the results back, giving a page count and the raw text of
 * page one.
 */
using System;
using System.IO;

using AppWriter.Helpers;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Xunit;

namespace AppWriter.Tests
{
    public partial class PdfTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "PdfTests-" + Guid.NewGuid().ToString("N"));

        public PdfTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            // Deletes the folder together with every PDF and page file the test wrote into it.
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Writes a PDF with the given pages of text, protected by the password when one is given.
        /// </summary>
        private string MakePdf(string name, string password, params string[] pages)
        {
            var path = Path.Combine(_dir, name);
            var document = new Document();
            using (var stream = new FileStream(path, FileMode.Create))
            {
                // The writer has to be attached to the document before document.Open, and
                // encryption has to be set before opening as well.
                var writer = PdfWriter.GetInstance(document, stream);
                if (password != null)
                {
                    // The user password is the one given and the owner password is "owner-"
                    // followed by it; the file uses 128-bit standard encryption and allows
                    // printing.
                    writer.SetEncryption(DocWriter.GetIsoBytes(password), DocWriter.GetIsoBytes("owner-" + password), PdfWriter.AllowPrinting, PdfWriter.STANDARD_ENCRYPTION_128);
                }
                document.Open();
                foreach (var page in pages)
                {
                    // NewPage runs before each paragraph; on the fresh page after Open it adds no
                    // blank page, so two texts give exactly two pages.
                    document.NewPage();
                    document.Add(new Paragraph(page));
                }
                // Closing the document finishes writing the PDF before the using block closes the
                // stream.
                document.Close();
            }
            return path;
        }

        private static int Pages(string path, string password = null)
        {
            // A null password opens the file without one; otherwise the password is turned into
            // ISO bytes, just as MakePdf did when encrypting.
            using (var reader = new PdfReader(path, password == null ? null : DocWriter.GetIsoBytes(password)))
            {
                return reader.NumberOfPages;
            }
        }

        private static string FirstPageContent(string path)
        {
            using (var reader = new PdfReader(path))
            {
                // GetPageContent returns the page's content stream, in which plain ASCII paragraph
                // text such as "first page" appears as literal bytes.
                return System.Text.Encoding.ASCII.GetString(reader.GetPageContent(1));
            }
        }

        [Fact]
        public void ExtractPages_SplitsATwoPagePdfIntoOneFilePerPageInOrder()
        {
            var pdf = MakePdf("two.pdf", null, "first page", "second page");
            var outDir = Directory.CreateDirectory(Path.Combine(_dir, "pages")).FullName;

            Assert.False(PDFHelper.IsPasswordProtected(pdf));
            // ExtractPages returns one file path per page, in page order, each written into
            // outDir.
            var pages = PDFHelper.ExtractPages(pdf, outDir);

            Assert.Equal(2, pages.Count);
            Assert.All(pages, page => Assert.Equal(1, Pages(page)));
            Assert.Contains("first page", FirstPageContent(pages[0]));
            Assert.Contains("second page", FirstPageContent(pages[1]));
        }

        [Fact]
        public void ProtectedPdf_IsTold_PasswordIsChecked_AndItsPagesStayProtected()
        {
            var pdf = MakePdf("secret.pdf", "s3cret", "first page", "second page");
            var outDir = Directory.CreateDirectory(Path.Combine(_dir, "pages")).FullName;

            Assert.True(PDFHelper.IsPasswordProtected(pdf));
            Assert.False(PDFHelper.IsPasswordCorrect(pdf, "wrong"));
            Assert.True(PDFHelper.IsPasswordCorrect(pdf, "s3cret"));

            // This overload takes the password, which is needed to read the encrypted source.
            var pages = PDFHelper.ExtractPages(pdf, "s3cret", outDir);

            Assert.Equal(2, pages.Count);
            // Each extracted page stays encrypted and opens with the same user password as the
            // source.
            Assert.All(pages, page => Assert.True(PDFHelper.IsPasswordProtected(page)));
            Assert.All(pages, page => Assert.Equal(1, Pages(page, "s3cret")));
        }

        [Fact]
        public void FileHelper_TellsALockedFile_AndProbesANewFileWithoutLeavingIt()
        {
            var path = Path.Combine(_dir, "out.txt");
            File.WriteAllText(path, "text");

            // FileShare.None lets no other handle open the file while this stream is alive.
            using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                Assert.True(FileHelper.IsFileLocked(path));
                Assert.False(FileHelper.IsWritable(path));
            }
            Assert.False(FileHelper.IsFileLocked(path));
            Assert.True(FileHelper.IsWritable(path));
            // The probes must leave the existing content of the file unchanged.
            Assert.Equal("text", File.ReadAllText(path));

            var newPath = Path.Combine(_dir, "new.mp3");
            Assert.True(FileHelper.IsWritable(newPath));
            // Probing a path that does not exist yet must leave no file behind.
            Assert.False(File.Exists(newPath));
            // A path inside a folder that does not exist counts as not writable.
            Assert.False(FileHelper.IsWritable(Path.Combine(_dir, "missing", "new.mp3")));
        }
    }
}
