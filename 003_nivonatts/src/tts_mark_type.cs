namespace nivonatts
{
  /// <summary>
  /// These values mirror the engine's mark kinds, so keep the numbering unchanged.
  /// </summary>
  enum tts_mark_type 
  {
    PHONEME = 0,
    WORD = 1,
    SENTENCE = 2,
    MARK = 3,
    VISEME = 4
  }
}
