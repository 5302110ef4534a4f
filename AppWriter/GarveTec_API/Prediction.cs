namespace AppWriter.GarveTec_API
{
    /// <summary>
    /// Holds a single predicted word.
    /// </summary>
    public class Prediction
    {
        /// <summary>
        /// Gets the predicted word.
        /// </summary>
        public string Word { get; private set; }

        /// <summary>
        /// Gets the error types of the prediction.
        /// </summary>
        public ErrorTypes ErrorTypes { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the prediction is a spelling correction.
        /// </summary>
        public bool IsSpellCorrected { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Prediction"/> class.
        /// </summary>
        /// <param name="word">The predicted word.</param>
        /// <param name="errorTypes">The error types.</param>
        /// <param name="isSpellCorrected">True if the prediction is a spelling correction.</param>
        public Prediction(string word, ErrorTypes errorTypes, bool isSpellCorrected)
        {
            // The setters are private, so all three values are fixed once constructed. Word is not
            // checked for null or empty.
            this.Word = word;
            this.ErrorTypes = errorTypes;
            this.IsSpellCorrected = isSpellCorrected;
        }
    }
}
