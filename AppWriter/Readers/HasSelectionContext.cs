namespace AppWriter.Readers
{
    /// <summary>
    /// Specifies context used in <see cref="IInternalTextBox.HasSelection(HasSelectionContext)"/>.
    /// </summary>
    public enum HasSelectionContext
    {
        /// <summary>
        /// Query made in word predictions context.
        /// </summary>
        WordPrediction,
        /// <summary>
        /// Query made in other context.
        /// </summary>
        Other
    }
}
