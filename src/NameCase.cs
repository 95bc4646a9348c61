using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PokerWaitList
{
    /// <summary>Tidies the player names typed at the desk or sent from phones.</summary>
    public static class NameCase
    {
        /// <summary>
        /// Trims and collapses runs of spaces. A word typed all in one case gets a capital first
        /// letter ("ann LEE" gives "Ann Lee"); a mixed-case word such as "McDonald" is kept.
        /// </summary>
        public static string Normalize(string name)
        {
            var words = Regex.Split((name ?? "").Trim(), " +").Select(word =>
            {
                var letters = word.Where(char.IsLetter).ToList();
                bool oneCase = letters.All(char.IsLower) || letters.All(char.IsUpper);
                if (!oneCase || word.Length == 0) return word;
                return char.ToUpper(word[0], CultureInfo.CurrentCulture) + word.Substring(1).ToLower(CultureInfo.CurrentCulture);
            });
            return string.Join(" ", words);
        }

        /// <summary>
        /// Removes emoji and pictographs: surrogate-pair symbols, other symbols, variation
        /// selectors and zero-width joiners. Letters, digits, spaces and punctuation stay.
        /// </summary>
        public static string StripEmoji(string text)
        {
            var kept = new StringBuilder();
            string value = text ?? "";
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (char.IsHighSurrogate(c) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
                {
                    // A letter outside the basic plane stays; a pictograph goes.
                    if (char.IsLetter(value, i)) kept.Append(c).Append(value[i + 1]);
                    i++;
                    continue;
                }
                if (char.IsSurrogate(c) || c == '\u200D' || (c >= '\uFE00' && c <= '\uFE0F')
                    || char.GetUnicodeCategory(c) == UnicodeCategory.OtherSymbol) continue;
                kept.Append(c);
            }
            return kept.ToString();
        }
    }
}
