/*
 * Wraps a PredictionResult and sorts its predictions into a primary and a secondary list according
 * to two display flags. When speech-model predictions are shown they fill the primary list, and
 * glossary words go to the secondary list. When they are hidden, glossary words move up to the
 * primary list. FromPredictionResult is the null-tolerant way to build one.
 */
using System.Collections.Generic;
using System.Linq;
using AppWriter.GarveTec_API;

namespace AppWriter.Windows
{
    /// <summary>
    /// A potentially aggregated result from multiple prediction controllers. Primary predictions come
    /// from the speech model, secondary from glossaries.
    /// </summary>
    internal class InternalPredictionResult
    {
        public string LastWord { get; }

        public List<Prediction> PrimaryPredictions { get; }

        public List<Prediction> SecondaryPredictions { get; }

        public PredictionResult PredictionResult { get; }

        public InternalPredictionResult(PredictionResult predictionResult,
                                        bool showSpeechModelPredictions, 
                                        bool showGlossaryPredictions)
        {
            PredictionResult = predictionResult;

            LastWord = predictionResult.LastWord;

            // Both lists start empty, so with both flags false the object keeps LastWord but holds
            // no predictions.
            PrimaryPredictions = [];
            SecondaryPredictions = [];

            if (showSpeechModelPredictions) {
                PrimaryPredictions.AddRange(predictionResult.SpeechModelPredictions);

                // Glossary entries are plain words, so each is wrapped in a Prediction with an
                // empty ErrorTypes and false.
                if (showGlossaryPredictions)
                    SecondaryPredictions.AddRange(predictionResult.GlossaryPredictions.Select(word => new Prediction(word, new ErrorTypes(), false)));
            } else if (showGlossaryPredictions)
                PrimaryPredictions.AddRange(predictionResult.GlossaryPredictions.Select(word => new Prediction(word, new ErrorTypes(), false)));
        }

        public static InternalPredictionResult FromPredictionResult(PredictionResult predictionResult,
                                                                    bool showSpeechModelPredictions,
                                                                    bool showGlossaryPredictions)
        {
            // Returning null here avoids the constructor dereferencing a null result when it reads
            // LastWord.
            if (predictionResult is null)
                return null;

            return new InternalPredictionResult(predictionResult,
                                                showSpeechModelPredictions,
                                                showGlossaryPredictions);
        }
    }
}
