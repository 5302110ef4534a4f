/*
 * Holds one lookup result whose fields are all readonly and set only by the constructor.
 */
namespace AppWriter.Dictionary
{
    public class Result
    {
        public readonly int Id;
        public readonly string Inflection;
        public readonly string Lemma;
        public readonly string Variation;
        public readonly string PartOfSpeech;
        public readonly string Content;

        /// <summary>
        /// Inflection comes before lemma; both are strings, so swapped arguments compile without
        /// warning.
        /// </summary>
        public Result(int id, string inflection, string lemma, string variation, string partOfSpeech, string content)
        {
            Id = id;
            Inflection = inflection;
            Lemma = lemma;
            Variation = variation;
            PartOfSpeech = partOfSpeech;
            Content = content;
        }
    }
}
