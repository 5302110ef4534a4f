using System;
using AppWriter.GarveTec_API;

namespace AppWriter
{
    /// <summary>
    /// Predictions for the text before the caret. IsContextLimited is true when the window's text
    /// could not be read, so only the keys typed in it were the context.
    /// </summary>
    public class PredictionEventArgs : EventArgs
    {
        public PredictionResult Predictions { get; }
        public bool IsContextLimited { get; }

        public PredictionEventArgs(PredictionResult predictions, bool isContextLimited)
        {
            Predictions = predictions;
            IsContextLimited = isContextLimited;
        }
    }
}
