namespace AppWriter.OfflineContent
{
    /// <summary>
    /// Describes a download status
    /// </summary>
    public enum DownloadItemStatus
    {
        /// <summary>
        /// Download pending
        /// </summary>
        Pending,

        /// <summary>
        /// Downloading
        /// </summary>
        Downloading,

        /// <summary>
        /// Download done, unzip pending
        /// </summary>
        Downloaded,

        /// <summary>
        /// Unzipping
        /// </summary>
        Unzipping,

        /// <summary>
        /// Unzipping done
        /// </summary>
        Unzipped,

        /// <summary>
        /// Download cancelled
        /// </summary>
        Cancelled,

        /// <summary>
        /// An error has occurred
        /// </summary>
        Error
    }
}
