using System;
using System.Text;

namespace AppWriter.Helpers
{
    public static class UriHelper
    {
        private const int MaxChunkLength = 32000;

        /// <summary>
        /// Uri.EscapeDataString for strings of any length: the framework refuses long strings, so they
        /// are escaped in parts that never split a surrogate pair.
        /// </summary>
        public static string EscapeDataString(string value)
        {
            if (value == null || value.Length <= MaxChunkLength)
            {
                return Uri.EscapeDataString(value ?? "");
            }
            var result = new StringBuilder(value.Length);
            for (int index = 0; index < value.Length;)
            {
                int length = Math.Min(MaxChunkLength, value.Length - index);
                if (index + length < value.Length && char.IsHighSurrogate(value[index + length - 1]))
                {
                    length--;
                }
                result.Append(Uri.EscapeDataString(value.Substring(index, length)));
                index += length;
            }
            return result.ToString();
        }
    }
}
