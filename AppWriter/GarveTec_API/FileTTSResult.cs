/*
 * A TTS result whose audio is in a file that disposal deletes.
 */
using System.Collections.Generic;
using System.IO;
using AppWriter.TTS;

namespace AppWriter.GarveTec_API
{
    public class FileTTSResult : TTSResult
    {
        public readonly string FilePath;

        public FileTTSResult(string text, ICollection<TTSMark> marks, Codec soundCodec, string filePath) 
            : base(text, marks, soundCodec)
        {
            FilePath = filePath;
        }
        protected override void Dispose(bool disposing)
        {

            if (!_disposed)
            {
               // The file is deleted only on explicit disposal, not on a finalizer pass; _disposed
               // makes repeated calls do nothing.
               if(disposing) if (File.Exists(FilePath)) File.Delete(FilePath);
                _disposed = true;
            }
        }
    }
}
