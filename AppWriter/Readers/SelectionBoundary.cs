namespace AppWriter.Readers
{
    /// <summary>
    /// Specifies a selection boundary.
    /// </summary>
    public enum SelectionBoundary
    {
        /// <summary>
        /// Start.
        /// </summary>
        Start,

        /// <summary>
        /// End.
        /// </summary>
        End
    }
}
