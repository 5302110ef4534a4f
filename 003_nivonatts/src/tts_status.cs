namespace nivonatts
{
  /// <summary>
  /// Zero is success and every other value is a failure code; these must match the engine's
  /// numbering.
  /// </summary>
  enum tts_status
  {
    TTS_STATUS_OK = 0,
    TTS_STATUS_INVALID_CERTIFICATE = 1,
    TTS_STATUS_CERTIFICATE_EXPIRED = 2,
    TTS_STATUS_CERTIFICATE_LIMIT = 3,
    TTS_STATUS_LOAD_VOICE_ERROR = 4,
    TTS_STATUS_FORMAT_ERROR = 5,
    TTS_STATUS_RANGE_ERROR = 6,
    TTS_STATUS_USER_ABORTED = 7,
    TTS_STATUS_INVALID_ARGUMENT = 8,
    TTS_STATUS_SYSTEM_ERROR = 9,
    TTS_STATUS_INTERNAL_ERROR = 10
   }
}
