namespace AppWriter.NLP
{
    public static class Separators
    {
        /// <summary>The characters that end a sentence.</summary>
        public static readonly char[] SentenceSeparators = { '.', '!', '?', '\r', '\n' };
    }
}
