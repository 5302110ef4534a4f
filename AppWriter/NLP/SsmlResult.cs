namespace AppWriter.NLP
{
  public class SsmlResult
  {
    public string Text;
    public string Ssml;
    /// <summary>
    /// One entry per byte of Ssml (UTF-8): the index in Text it comes from, -1 for markup.
    /// </summary>
    public int[] OriginalIndices; 
  }

  public class TtsReplacement
  {
    public string LocaleOrVoice;
    public string Category;
    public string SearchText;
    public string Replacement;
    public TtsReplacementType Type;
    public bool IsCaseSensitive;
    public bool PrependSpace;
    public bool AppendSpace;

    public string ToCsv()
    {
      // Type is written as its numeric value ("D"); fields are not escaped, so a semicolon inside
      // SearchText or Replacement shifts later columns.
      return SearchText + ";" + Replacement + ";" + Type.ToString("D") + ";" + (IsCaseSensitive ? "1" : "0") + ";" + (PrependSpace ? "1" : "0") + ";" + (AppendSpace ? "1" : "0");
    }
  }
}
