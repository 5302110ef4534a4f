using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace AppWriter.GarveTec_API
{
    /// <summary>
    /// Holds predictions retrieved by the GarveTec WordPrediction Server
    /// </summary>
    public class PredictionResult
    {
        /// <summary>
        /// Gets or sets the typed text
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Gets the last word in the Text.
        /// </summary>
        public string LastWord { get; private set; }

        /// <summary>
        /// Gets the glossary predictions.
        /// </summary>
        public List<string> GlossaryPredictions { get; private set; }

        /// <summary>
        /// Gets the speech model predictions.
        /// </summary>
        public List<Prediction> SpeechModelPredictions { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PredictionResult"/> class.
        /// </summary>
        /// <param name="text">Typed text for which these predictions were generated.</param>
        public PredictionResult(string text)
        {
            this.Text = text;
            this.LastWord = Regex.Split(text, @"[^\w\p{Pd}\'*?#]+").Last();
            this.GlossaryPredictions = new List<string>();
            this.SpeechModelPredictions = new List<Prediction>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PredictionResult"/> class.
        /// </summary>
        /// <param name="text">Typed text for which these predictions were generated.</param>
        /// <param name="speechModelPredictions">Speech model predictions.</param>
        /// <param name="glossaryPredictions">Glossary predictions.</param>
        public PredictionResult(string text, List<Prediction> speechModelPredictions, List<string> glossaryPredictions)
            : this(text)
        {
            // Replaces the empty lists created by the chained constructor, so null arguments leave
            // these properties null.
            this.GlossaryPredictions = glossaryPredictions;
            this.SpeechModelPredictions = speechModelPredictions;
        }
    }
}
