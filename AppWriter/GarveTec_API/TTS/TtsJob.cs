// ReSharper disable InconsistentNaming

namespace AppWriter.GarveTec_API.TTS
{
    /// <summary>
    /// A job sent and returned by the TTS server
    /// </summary>
    public class TtsJob
    {
        /// <summary>
        /// Gets a job key
        /// </summary>
        public string JobKey;

        /// <summary>
        /// Gets a download URL
        /// </summary>
        public string DownloadUrl;
    }
}
