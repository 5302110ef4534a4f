using System.Collections.Generic;

namespace AppWriter.NLP
{
    /// <summary>
    /// The sentences the language engine split a text into, in order and together the whole text, so
    /// each sentence's offset is the length of those before it.
    /// </summary>
    public class ParsedText
    {
        public IList<Sentence> Sentences { get; } = new List<Sentence>();
        public bool LastCharEndsSentence { get; }

        public ParsedText(IEnumerable<string> sentences, bool lastCharEndsSentence)
        {
            var offset = 0;
            foreach (var sentence in sentences)
            {
                Sentences.Add(new Sentence(offset, sentence));
                offset += sentence.Length;
            }
            LastCharEndsSentence = lastCharEndsSentence;
        }
    }
}
