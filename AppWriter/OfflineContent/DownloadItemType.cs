namespace AppWriter.OfflineContent
{
    /// <summary>
    /// Describes different download types
    /// </summary>
    public enum DownloadItemType
    {
        /// <summary>
        /// General isn't associated with a specific user or group of users. It's required for AppWrite to run. Also used for spell checking.
        /// </summary>
        GeneralDictionary,

        /// <summary>
        /// A dictionary associated with a specific group of users. GeneralDictionary will also be downloaded in case a dictionary is selected without GeneralDictionary.
        /// </summary>
        Dictionary,

        /// <summary>
        /// A voice
        /// </summary>
        Voice
    }
}
