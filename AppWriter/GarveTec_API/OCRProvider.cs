namespace AppWriter.GarveTec_API
{
    /// <summary>
    /// Specifies an OCR provider.
    /// </summary>
    public enum OCRProvider
    {
        /// <summary>
        /// ABBYY is the OCR provider.
        /// </summary>
        ABBYY,
        /// <summary>
        /// Google is the OCR provider.
        /// </summary>
        Google
    }
}
