/*
 * Pairs a URL string with a PredictionApi value.
 */
namespace AppWriter.GarveTec_API
{
    public class PredictionEndpoint
    {
        public string Url { get; set; }
        public PredictionApi Api { get; set; }
    }
}
