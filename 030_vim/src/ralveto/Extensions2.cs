/*
 * Formatting helpers that turn byte counts, numbers, paths and flags into display strings. The
 * ToSizeString overloads for long, ulong and uint pick a unit by magnitude and share one static
 * StringBuilder under a lock. ToMBString, GetHumanReadableNum and ToPathString each use their own
 * builder. ToShortPath and TrimPath walk backwards over directory separators, to keep the tail or
 * the head of a path respectively.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using System.IO;

namespace ralveto
{
    public static class Extensions2
    {
        /// <summary>
        /// Uses integer division, so the result is truncated whole megabytes. For example,
        /// 1,572,864 bytes gives "1 MB".
        /// </summary>
        public static string ToMBString(this long n)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(n / (1024 * 1024));
            sb.Append(" MB");
            return sb.ToString();
        }

        /// <summary>
        /// Shared by all ToSizeString overloads. Every use clears it and finishes inside lock(sb2),
        /// so concurrent callers cannot mix their text.
        /// </summary>
        static StringBuilder sb2 = new StringBuilder();
        public static string ToSizeString(this long n, bool bytes = false)
        {
            lock(sb2)
            {
                sb2.Length = 0;

                // The sign is written first and the magnitude is formatted afterwards, so the unit
                // rules below apply to the absolute value.
                if (n < 0)
                {
                    sb2.Append("-");
                    n = -n;
                }

                if (n < 10 * 1024) // < 10Kb
                {
                    // Below 10 KB, either raw bytes with no unit, or kilobytes to three
                    // significant digits in the current culture. For example, 1536 gives "1.5 KB",
                    // using the culture's decimal separator.
                    if(bytes)
                    {
                        sb2.Append(n);
                    }
                    else
                    {
                        sb2.Append((1.0f * n / (float)1024).ToString("g3", CultureInfo.CurrentCulture));
                        sb2.Append(" KB");
                    }
                }
                else if (n < 1024 * 1024) //< 1Mb, выведем в Кб
                {
                    sb2.Append(n / 1024);
                    sb2.Append(" KB");
                }
                else if (n < 100 * 1024 * 1024) //< 100Mb, выведем в Кб
                {
                    sb2.Append(n / 1024);
                    // Between 1 MB and 100 MB the kilobyte count has at least four digits, so a
                    // space can always be inserted before the last three. For example, 5,000,000
                    // bytes gives 4882, which becomes "4 882 KB".
                    sb2.Insert(sb2.Length - 3, ' ');
                    sb2.Append(" KB");
                }
                else //>= 100 Mb, выведем в Мб 
                {
                    sb2.Append(n / (1024 * 1024));
                    sb2.Append(" MB");
                }
                return sb2.ToString();
            }
        }

        /// <summary>
        /// Scales the number to an SI prefix in steps of 1000. suffixes[6] is the empty prefix for
        /// exponent 0, so exp + 6 is the index.
        /// </summary>
        public static string Humanize(this double number)
        {
            string[] suffixes = { "f", "a", "p", "n", "μ", "m", "", "k", "M", "G", "T", "P", "E" };
            double numAbs = Math.Abs(number);
            if (numAbs == 0)
                return "0";
            int exp;
            if (numAbs < 1)
            {
                // Floor is applied again because a cast to int truncates toward zero. For 0.05,
                // log10 floors to -2 and -2/3 is about -0.67, which must become exp -1 to give
                // "50m" rather than exp 0.
                exp = (int)Math.Floor(Math.Floor(Math.Log10(numAbs)) / 3);
            }
            else
            {
                exp = (int)(Math.Floor(Math.Log10(numAbs)) / 3);
            }
            // For example, 1234 gives exp 1, scaled 1.234 and "1.234k". Up to three decimals are
            // kept.
            double scaled = number / Math.Pow(10, exp * 3);

            return $"{scaled:0.###}{suffixes[exp + 6]}";
        }

        public static string Humanize(this long number)
        {
            return GetHumanReadableNum(number, new StringBuilder());
        }

        /// <summary>
        /// Builds the digit groups from the most significant one by recursing on num / 1000 before
        /// appending the three-digit remainder, all into the same builder. For example, 1234567
        /// gives "1`234`567". Negative values take the first branch whole.
        /// </summary>
        public static string GetHumanReadableNum(long num, StringBuilder sb)
        {
            if (num < 1000)
            {
                sb.Append(num);
                return sb.ToString();
            }
            else
            {
                string head = GetHumanReadableNum(num / 1000, sb);
                int tail = (int) (num % 1000);
                sb.AppendFormat($"`{tail:000}");
                return sb.ToString();
            }
        }

        /// <summary>
        /// Same units and thresholds as the long overload, without the sign handling or the
        /// raw-bytes option.
        /// </summary>
        public static string ToSizeString(this ulong n)
        {
            lock (sb2)
            {
                sb2.Length = 0;

                if (n < 10*1024)
                {
                    sb2.Append((1.0f * (float)n / (float)1024).ToString("g3", CultureInfo.CurrentCulture));
                    sb2.Append(" KB");
                }
                else if (n < 1024 * 1024)
                {
                    sb2.Append(n / 1024);
                    sb2.Append(" KB");
                }
                else if (n < 100*1024 * 1024)
                {
                    sb2.Append(n / 1024);
                    sb2.Insert(sb2.Length - 3, ' ');
                    sb2.Append(" KB");
                }
                else
                {
                    sb2.Append(n / (1024 * 1024));
                    sb2.Append(" MB");
                }
                return sb2.ToString();
            }
        }

        public static string ToSizeString(this uint n)
        {
            lock (sb2)
            {
                sb2.Length = 0;

                if (n < 10 * 1024)
                {
                    sb2.Append((1.0f * n / (float)1024).ToString("g3", CultureInfo.CurrentCulture));
                    sb2.Append(" KB");
                }
                else if (n < 1024 * 1024)
                {
                    sb2.Append(n / 1024);
                    sb2.Append(" KB");
                }
                else if (n < 100 * 1024 * 1024)
                {
                    sb2.Append(n / 1024);
                    sb2.Insert(sb2.Length - 3, ' ');
                    sb2.Append(" KB");
                }
                else
                {
                    sb2.Append(n / (1024 * 1024));
                    sb2.Append(" MB");
                }
                return sb2.ToString();
            }
        }

        /// <summary>
        /// Удаляем части пути вначале
        /// </summary>
        /// <param name="fullPath"></param>
        /// <param name="n"></param>
        /// <returns></returns>
        public static string ToShortPath(this string fullPath, int n = 2)
        {
            // end marks where the part being kept begins. It moves left one separator per step,
            // and each search starts just before the previous separator.
            int end = fullPath.Length;
            for (int i = 0; i < n; i++)
            {
                if (end == 0)
                {
                    break;
                }
                // Matches both separator characters, so paths that mix slashes are split
                // correctly. For example, "a/b/c/d.txt" with n = 2 stops at the separator before
                // "c", giving "c/d.txt".
                int sep = fullPath.LastIndexOfAny(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, end - 1);
                if (sep == -1)
                {
                    // With fewer separators than n, end becomes -1 so that Substring(0) returns
                    // the whole path.
                    end = -1;
                    break;
                }
                end = sep;
            }
            return end == fullPath.Length ? fullPath : fullPath.Substring(end + 1);
        }

        /// <summary>
        /// Удаляем части пути вконце
        /// </summary>
        /// <param name="fullPath"></param>
        /// <param name="n"></param>
        /// <returns></returns>
        public static string TrimPath(this string fullPath, int n = 2)
        {
            // Walks separators exactly as ToShortPath does, but keeps the part before end. For
            // example, "a/b/c/d.txt" with n = 2 gives "a/b".
            int end = fullPath.Length;
            for (int i = 0; i < n; i++)
            {
                if (end == 0)
                {
                    break;
                }
                int sep = fullPath.LastIndexOfAny(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, end - 1);
                // When a search finds no separator, the cut made so far is kept. If no separator
                // was found at all, end still equals the length and the path is returned
                // unchanged.
                if (sep == -1)
                {
                    break;
                }
                end = sep;
            }
            return end == fullPath.Length ? fullPath : fullPath.Substring(0, end);
        }

        /// <summary>
        /// Joins the parts with '/' whatever the platform separator is. No separator is added
        /// before the first part, and an empty sequence gives an empty string.
        /// </summary>
        public static string ToPathString(this IEnumerable<string> path)
        {
            StringBuilder str = new StringBuilder(256);
            foreach (var v in path)
            {
                if (str.Length > 0)
                {
                    str.Append('/');
                }
                str.Append(v);
            }

            return str.ToString();
        }

        public static string OnOff(this bool n)
        {
            return n ? "ON" : "OFF";
        }
    }
}
