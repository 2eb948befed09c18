// Stand-in for the RTLTMPro Unity asset (right-to-left text for TextMesh Pro): its text fixer, which joins Arabic
// letters into their presentation forms and puts right-to-left lines into visual order.
using System.Text;

namespace RTLTMPro
{
	public static class RTLSupport
	{
		// Arabic letters U+0621..U+064A: 'U' non-joining, 'R' joins to the preceding letter only, 'D' both sides,
		// '-' not a letter or tatweel. Their presentation forms (isolated, final, initial, medial) follow each other from U+FE80.
		const string joining = "URRRRDRDRDDDDDRRRRDDDDDDDD------DDDDDDDRRD";
		static readonly int[] formBase = new int[joining.Length];

		static RTLSupport()
		{
			int next = 0xFE80;
			for (int i = 0; i < joining.Length; i++)
			{
				char j = joining[i];
				if (j == '-')
					continue;
				formBase[i] = next;
				next += j == 'U' ? 1 : j == 'R' ? 2 : 4;
			}
		}

		static char joiningType(char c)
		{
			if (c == '\u0640')
				return 'D';
			int i = c - 0x0621;
			return i >= 0 && i < joining.Length ? joining[i] : 'U';
		}

		static bool isTransparent(char c)
		{
			return c >= '\u064B' && c <= '\u065F' || c == '\u0670';
		}

		public static bool IsRTLCharacter(char c)
		{
			return c >= '\u0590' && c <= '\u08FF' || c >= '\uFB1D' && c <= '\uFDFF' || c >= '\uFE70' && c <= '\uFEFF';
		}

		/// <summary>Replaces Arabic letters with the contextual form that fits their neighbours, joining lam-alef pairs.</summary>
		public static string Shape(string text)
		{
			var sb = new StringBuilder(text.Length);
			for (int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				char type = joiningType(c);
				if (type == 'U' || type == '-' || c == '\u0640')
				{
					sb.Append(c);
					continue;
				}
				int p = i - 1;
				while (p >= 0 && isTransparent(text[p])) p--;
				int n = i + 1;
				while (n < text.Length && isTransparent(text[n])) n++;
				bool joinsPrevious = p >= 0 && joiningType(text[p]) == 'D';
				bool joinsNext = type == 'D' && n < text.Length && joiningType(text[n]) != 'U' && joiningType(text[n]) != '-';
				if (c == '\u0644' && n < text.Length && lamAlef(text[n]) != 0)
				{
					sb.Append((char)(lamAlef(text[n]) + (joinsPrevious ? 1 : 0)));
					i = n;
					continue;
				}
				int form = joinsPrevious ? (joinsNext ? 3 : 1) : (joinsNext ? 2 : 0);
				sb.Append((char)(formBase[c - 0x0621] + form));
			}
			return sb.ToString();
		}

		static int lamAlef(char alef)
		{
			switch (alef)
			{
				case '\u0622': return 0xFEF5;
				case '\u0623': return 0xFEF7;
				case '\u0625': return 0xFEF9;
				case '\u0627': return 0xFEFB;
				default: return 0;
			}
		}

		static char mirror(char c)
		{
			switch (c)
			{
				case '(': return ')';
				case ')': return '(';
				case '[': return ']';
				case ']': return '[';
				case '{': return '}';
				case '}': return '{';
				case '<': return '>';
				case '>': return '<';
				default: return c;
			}
		}

		/// <summary>Puts one right-to-left line into visual order: the line is reversed, while runs of
		/// left-to-right letters and digits keep their order; neutrals between two such runs join them.</summary>
		public static string FixLine(string line)
		{
			int length = line.Length;
			var ltr = new bool[length];
			for (int i = 0; i < length; i++)
				ltr[i] = !IsRTLCharacter(line[i]) && char.IsLetterOrDigit(line[i]);
			for (int i = 0; i < length; i++)
			{
				if (ltr[i] || IsRTLCharacter(line[i]))
					continue;
				int p = i - 1;
				while (p >= 0 && !ltr[p] && !IsRTLCharacter(line[p])) p--;
				int n = i + 1;
				while (n < length && !ltr[n] && !IsRTLCharacter(line[n]) && !char.IsLetterOrDigit(line[n])) n++;
				ltr[i] = p >= 0 && ltr[p] && n < length && ltr[n];
			}
			var sb = new StringBuilder(length);
			int end = length;
			while (end > 0)
			{
				int start = end - 1;
				if (ltr[start])
				{
					while (start > 0 && ltr[start - 1]) start--;
					sb.Append(line, start, end - start);
				}
				else
					sb.Append(mirror(line[start]));
				end = start;
			}
			return sb.ToString();
		}

		/// <summary>Shapes the text and puts every line that holds right-to-left letters into visual order.</summary>
		public static string FixRTL(string input, out bool isRTL)
		{
			isRTL = hasRTL(input);
			if (!isRTL)
				return input;
			var lines = Shape(input).Split('\n');
			for (int i = 0; i < lines.Length; i++)
				if (hasRTL(lines[i]))
					lines[i] = FixLine(lines[i]);
			return string.Join("\n", lines);
		}

		static bool hasRTL(string text)
		{
			foreach (char c in text)
				if (IsRTLCharacter(c))
					return true;
			return false;
		}
	}
}
