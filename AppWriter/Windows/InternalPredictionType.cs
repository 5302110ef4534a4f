namespace AppWriter.Windows
{
    /// <summary>
    /// The row of the predictions window a prediction is in: the speech model's (primary) or the
    /// glossaries' (secondary).
    /// </summary>
    internal enum InternalPredictionType
    {
        Primary,
        Secondary
    }
}
