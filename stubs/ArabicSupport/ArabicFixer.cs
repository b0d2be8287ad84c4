// Stands in for the Arabic Support package's ArabicFixer: puts right-to-left text in display order, without contextual shaping.
using System.Text;

namespace ArabicSupport
{
    public static class ArabicFixer
    {
        /// <summary>
        /// Each line is laid out right to left: its characters come out in reverse order, except
        /// that runs of Latin letters and digits keep their own order ("سلام abc 12" gives
        /// "12 abc مالس"). Lines keep their order. Without showTashkeel the Arabic diacritics are
        /// dropped; with useHinduNumbers the digits 0–9 become Arabic-Indic digits. Letters are not
        /// shaped, so combineTashkeel changes nothing here.
        /// </summary>
        public static string Fix(string str, bool showTashkeel, bool combineTashkeel, bool useHinduNumbers)
        {
            string[] lines = str.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                lines[i] = ToDisplayOrder(lines[i], showTashkeel, useHinduNumbers);
            }
            return string.Join("\n", lines);
        }

        private static string ToDisplayOrder(string line, bool showTashkeel, bool useHinduNumbers)
        {
            var result = new StringBuilder(line.Length);
            int end = line.Length;
            while (end > 0)
            {
                if (IsLeftToRight(line[end - 1]))
                {
                    int start = end - 1;
                    while (start > 0 && IsLeftToRight(line[start - 1]))
                    {
                        start--;
                    }
                    for (int i = start; i < end; i++)
                    {
                        result.Append(useHinduNumbers && line[i] >= '0' && line[i] <= '9' ? (char)('\u0660' + (line[i] - '0')) : line[i]);
                    }
                    end = start;
                }
                else
                {
                    char c = line[end - 1];
                    if (showTashkeel || !IsTashkeel(c))
                    {
                        result.Append(c);
                    }
                    end--;
                }
            }
            return result.ToString();
        }

        // Latin (and other left-to-right) letters, digits of any script, and the halves of
        // surrogate pairs, which must not be split.
        private static bool IsLeftToRight(char c)
        {
            return char.IsDigit(c) || char.IsSurrogate(c) || (char.IsLetter(c) && !IsRightToLeftLetter(c));
        }

        // Hebrew, Arabic and their presentation forms.
        private static bool IsRightToLeftLetter(char c)
        {
            return (c >= '\u0590' && c <= '\u08FF') || (c >= '\uFB1D' && c <= '\uFDFF') || (c >= '\uFE70' && c <= '\uFEFF');
        }

        private static bool IsTashkeel(char c)
        {
            return (c >= '\u064B' && c <= '\u065F') || c == '\u0670';
        }
    }
}
