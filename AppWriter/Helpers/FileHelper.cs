using System;
using System.IO;

namespace AppWriter.Helpers
{
    public static class FileHelper
    {
        /// <summary>
        /// True when the file cannot be opened for exclusive reading and writing: another
        /// process holds it, or it may not be written.
        /// </summary>
        public static bool IsFileLocked(string filePath)
        {
            try
            {
                using (new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                }
                return false;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return true;
            }
        }

        /// <summary>
        /// True when the file may be written: an existing file is opened for writing and left as
        /// it is, a new one is created and deleted again.
        /// </summary>
        public static bool IsWritable(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    using (new FileStream(filePath, FileMode.Open, FileAccess.Write, FileShare.None))
                    {
                    }
                }
                else
                {
                    using (new FileStream(filePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                    {
                    }
                }
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
