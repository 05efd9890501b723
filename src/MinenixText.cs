using System.Text;

namespace FamilyPlanner
{
    internal static class MinenixText
    {
        private const char WordJoiner = '\u2060';

        /// <summary>
        /// Keeps Korean words whole in wrapped text: WPF may break a line between any two Hangul
        /// syllables, so a word joiner goes between the letters of every word holding Hangul and
        /// lines break only at spaces. Null gives "".
        /// </summary>
        internal static string Words(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            StringBuilder result = new StringBuilder(text.Length * 2);
            for (int index = 0; index < text.Length; index++)
            {
                char current = text[index];
                if (index > 0)
                {
                    char previous = text[index - 1];
                    if (!char.IsWhiteSpace(previous) && !char.IsWhiteSpace(current) && (IsHangul(previous) || IsHangul(current)))
                        result.Append(WordJoiner);
                }
                result.Append(current);
            }
            return result.ToString();
        }

        private static bool IsHangul(char c)
        {
            return (c >= '\uAC00' && c <= '\uD7A3') || (c >= '\u1100' && c <= '\u11FF') || (c >= '\u3130' && c <= '\u318F');
        }
    }
}
