using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using AppWriter.Readers;

namespace AppWriter
{
    public partial class AppWriterService
    {
        /// <summary>
        /// The program's own text boxes, by the handle of their window; InternalTextBoxReader reads
        /// them. The windows add themselves from their own threads.
        /// </summary>
        public static IDictionary<IntPtr, IInternalTextBox> InternalTextBoxes { get; } = new ConcurrentDictionary<IntPtr, IInternalTextBox>();
    }
}
