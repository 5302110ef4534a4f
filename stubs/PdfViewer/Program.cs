// Stand-in for the program's PDF viewer (a separate program built on a PDF SDK that cannot be had
// here). Started as PdfViewer.exe "<file>" "<password>", it opens the document and stays open until
// its standard input is closed, which is how PDFReaderInstanceManager closes it.
using System;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace PdfViewer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var password = args.Length > 1 && args[1] != "" ? DocWriter.GetIsoBytes(args[1]) : null;
            try
            {
                using (var reader = new PdfReader(args[0], password))
                {
                    Console.WriteLine("Opened " + args[0] + ", " + reader.NumberOfPages + " pages.");
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Cannot open " + args[0] + ": " + ex.Message);
                return 1;
            }
            Console.In.ReadToEnd();
            return 0;
        }
    }
}
