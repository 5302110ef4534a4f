namespace AppWriter.NLP
{
    /// <summary>
    /// A sentence and its offset in the text it was parsed from.
    /// </summary>
    public class Sentence
    {
        public int Offset { get; }
        public string Text { get; }

        public Sentence(int offset, string text)
        {
            Offset = offset;
            Text = text;
        }
    }
}
