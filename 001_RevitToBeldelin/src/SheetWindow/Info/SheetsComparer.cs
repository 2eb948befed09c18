/*
 * Orders sheets by sheet number, splitting each number into a text prefix and a trailing numeric
 * part. SheetsComparer sorts UiSheet items. SheetsComparerByNumber sorts SheetFromSet pairs and
 * puts null entries and null sheets first. Both use the same static number comparison.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace RevitToBeldelin.SheetWindow.Info
{
	internal class SheetsComparer : IComparer, IComparer<UiSheet>
	{
		public int Compare(object left, object right)
		{
			return Compare((UiSheet) left, (UiSheet) right);
		}

		public int Compare(UiSheet left, UiSheet right)
		{
			return CompareSheetsNumbers(left.Sheet.SheetNumber, right.Sheet.SheetNumber);
		}

		/// <summary>
		/// Because the number group may be empty, the pattern matches any single-line text. A
		/// string that fails to match sorts before one that matches.
		/// </summary>
		internal static int CompareSheetsNumbers(string left, string right)
		{
			var maxLeft = RegexSheetNumber.Match(left);
			var maxRight = RegexSheetNumber.Match(right);

			if (maxLeft.Success && !maxRight.Success)
			{
				return 1;
			}

			if (!maxLeft.Success && maxRight.Success)
			{
				return -1;
			}

			if (!maxLeft.Success && !maxRight.Success)
			{
				return string.CompareOrdinal(left, right);
			}

			var maxKey1 = maxLeft.Groups[RgPrefix].Value;
			var maxKey2 = maxRight.Groups[RgPrefix].Value;

			var regCmp = string.CompareOrdinal(maxKey1, maxKey2);
			if (regCmp != 0)
			{
				return regCmp;
			}

			var s1 = maxLeft.Groups[RgNumber].Value;
			var s2 = maxRight.Groups[RgNumber].Value;

			int leftNumber;
			int rightNumber;

			// Example: "A-9" and "A-10" share the prefix "A-" and compare as 9 - 10 = -1. A dotted
			// number such as "1.5", or an empty number part, fails int parsing and falls back to
			// ordinal text order.
			if (int.TryParse(s1, out leftNumber) && int.TryParse(s2, out rightNumber))
			{
				return leftNumber - rightNumber;
			}

			return string.CompareOrdinal(s1, s2);
		}

		/// <summary>
		/// The lazy prefix gives up characters only as needed for the rest to reach the end, so
		/// "A-101" yields prefix "A-" and number "101", and "A1.5" yields "A" and "1.5".
		/// </summary>
		private static Regex RegexSheetNumber { get; } =
			new Regex(@"^(?<prefix>.*?)(?<number>(?:[0-9]+\.)?[0-9]*)$");

		private static int RgPrefix { get; } = RegexSheetNumber.GroupNumberFromName("prefix");

		private static int RgNumber { get; } = RegexSheetNumber.GroupNumberFromName("number");
	}

	internal class SheetsComparerByNumber : IComparer, IComparer<SheetFromSet>
	{
		public int Compare(object left, object right)
		{
			if (left == null && right == null)
			{
				return 0;
			}

			if (left == null)
			{
				return -1;
			}

			if (right == null)
			{
				return 1;
			}

			return Compare((SheetFromSet) left, (SheetFromSet) right);
		}

		public int Compare(SheetFromSet left, SheetFromSet right)
		{
			if (left.Sheet == null && right.Sheet == null)
			{
				return 0;
			}

			if (left.Sheet == null)
			{
				return -1;
			}

			if (right.Sheet == null)
			{
				return 1;
			}

			return SheetsComparer.CompareSheetsNumbers(left.Sheet.SheetNumber, right.Sheet.SheetNumber);
		}
	}
}
