/*
 * Ties a text span to an audio start time and duration, written as one semicolon-separated line.
 */
using System.Globalization;

namespace AppWriter.GarveTec_API
{
    public class TTSMark
    {
        public int TextIndex { get; set; }

        public int TextLength { get; set; }

        public float AudioTime { get; set; }

        public float AudioDuration { get; set; }

        public string ToCsv()
        {
            // Invariant culture keeps a dot as the float decimal separator in every locale.
            return TextIndex.ToString() + ";" + TextLength.ToString() + ";" + AudioTime.ToString(CultureInfo.InvariantCulture) + ";" + AudioDuration.ToString(CultureInfo.InvariantCulture);
        }
    }
}
