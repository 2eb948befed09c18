using System.Collections.Generic;
using JetBrains.Annotations;
using System.Text;
using System.Text.RegularExpressions;

namespace aux
{
    public static class StringExtension
    {
        private static Regex SeparatorRegexForward = new Regex("(?<separator>\\W+)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static Regex SeparatorRegexBackward = new Regex("(?<separator>\\W+)", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.RightToLeft);

        [NotNull]
        public static IEnumerable<int> AllIndexesOF(this string str, [NotNull] string value)
        {
            if (string.IsNullOrEmpty(value))
                throw new System.ArgumentException("the string to find may not be empty", "value");
            int index = 0;
            while (true)
            {
                // Ignores case. The search starts again after the whole match, so matches never
                // overlap: "aaaa" with "aa" gives 0 and 2.
                index = str.IndexOf(value, index, System.StringComparison.OrdinalIgnoreCase);
                if (index == -1)
                    break;
                yield return index;
                index += value.Length;
            }
        }

        /// <summary>
        /// Compares char by char without building a string from the StringBuilder.
        /// </summary>
        [Pure] public static bool IsSameString([NotNull] this StringBuilder s, [NotNull] string other)
        {
            if (s.Length != other.Length)
                return false;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != other[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// start index of a word that contains character that is the element of caretPosition 
        /// Here the word is suggested to be a sequence of word characters.
        /// Returns 0 if caret position is 0, length of string or out of bounds.
        /// Example: "bla-bla-bla blaah", caret position 10; Result: 8
        /// Example: "bla-bla-bla blaah", caret position 13; Result: 12
        /// </summary>
        public static int FindCurrentWordBegin(this string text, int caretPosition)
        {
            if (text == null)
                return 0;
            // A caret at the end of the string returns 0, not the start of the last word.
            if (caretPosition == 0 || caretPosition >= text.Length)
                return 0;
            Match m = SeparatorRegexBackward.Match(text, caretPosition);
            if (!m.Success)
                return 0;
            // The right-to-left match finds the last separator before the caret; the word starts
            // just after it.
            return m.Index + m.Length;
        }

        /// <summary>
        /// end index of a word that contains character that is the element of caretPosition 
        /// Here the word is suggested to be a sequence of word characters.
        /// Returns length of string if caret position is at the end of string or out of bounds.
        /// Returns 0 if input string is null
        /// Example: "bla-bla-bla blaah", caret position 14; Result: 17
        /// </summary>
        public static int FindCurrentWordEnd(string text, int caretPosition)
        {
            if (text == null)
                return 0;
            // A negative caret is not caught here, and Match throws for it.
            if (caretPosition >= text.Length)
                return text.Length;
            Match m = SeparatorRegexForward.Match(text, caretPosition);
            if (!m.Success)
                return text.Length;
            // The word ends where the next run of non-word characters begins.
            return m.Index;
        }
    }
}
