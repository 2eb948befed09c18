/*
 * Converts between strings and values. Vectors, matrices, colours and integer arrays become
 * space-separated numbers, and dictionaries and ulong sets are joined with a soft-hyphen
 * delimiter. Byte counts are also formatted as KB or MB text. The vector and matrix parsers read
 * back what the matching toString writes, and they leave components as constructed instead of
 * throwing on bad input.
 */
namespace amazon.lib {
	using System;
	using System.Collections.Specialized;
	using System.Text;
	using ralveto;
	using System.Collections.Generic;
	using System.Text.RegularExpressions;
	using System.Globalization;

	using static ralveto.Utils;
	using vim;
	using LitJson;

	public static class Extensions {
		internal static     object tmpBufLock = new object();
		internal static     byte[] tmpReadBuf = new byte[0x10000];
		/// <summary>
		/// U+00AD, the soft hyphen, follows every key, value and set entry. Keys and values must
		/// not contain it, or they split wrongly when read back.
		/// </summary>
		internal const      char   dictDelimeter = '\u00AD';
		static              Regex  chunkIdRegex = new Regex(@"[\s|""](?<id>\d+)[""|\s]", RegexOptions.CultureInvariant);
		static             char[] trimChars = new char[]{'"', ',', ' ', '\t'};

		/// <summary>
		/// Quotes, commas, spaces and tabs are stripped from both ends first, so "\"42\"," gives
		/// 42. On failure id is 0 and the result is false.
		/// </summary>
		public static bool tryParse(this string input, out ulong id) {
			id = 0UL;
			input = input.Trim(trimChars);
			if( !ulong.TryParse(input, out id) ) {
				return false;
			}
			return true;
		}

		/// <summary>
		/// Any count other than two numbers leaves the vector as constructed. An unparsable number
		/// becomes 0 while the other is still kept.
		/// </summary>
		public static Vector2 toVector2(this string value) {
			var arr = value.Split(new [] { ' '}, StringSplitOptions.RemoveEmptyEntries);
			var retVal = new Vector2();
			if( arr.Length == 2 ) {
				float.TryParse(arr[0], NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out float x); retVal.x = x;
				float.TryParse(arr[1], NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out float y); retVal.y = y;
			}
			return retVal;
		}

		public static Vector3 toVector3(this string value) {
			var arr = value.Split(new [] { ' '}, StringSplitOptions.RemoveEmptyEntries);
			var retVal = new Vector3();
			if( arr.Length == 3 ) {
				float.TryParse(arr[0], NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out float x); retVal.x = x;
				float.TryParse(arr[1], NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out float y); retVal.y = y;
				float.TryParse(arr[2], NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out float z); retVal.z = z;
			}
			return retVal;
		}
		/// <summary>
		/// Nine numbers are read in row order, _11 to _33. Any other count sets only the diagonal
		/// entries to 1 and leaves the rest as constructed.
		/// </summary>
		public static ralveto.Matrix3x3 toMatrix3x3(this string value) {
			var arr = value.Split(new [] { ' '}, StringSplitOptions.RemoveEmptyEntries);
			var retVal = new ralveto.Matrix3x3();
			if( arr.Length == 9 ) {
				float.TryParse(arr[0], NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out retVal._11);
				float.TryParse(arr[1], NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out retVal._12);
				float.TryParse(arr[2], NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out retVal._13);
				
				float.TryParse(arr[3], NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out retVal._21);
				float.TryParse(arr[4], NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out retVal._22);
				float.TryParse(arr[5], NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out retVal._23);
				
				float.TryParse(arr[6], NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out retVal._31);
				float.TryParse(arr[7], NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out retVal._32);
				float.TryParse(arr[8], NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out retVal._33);
			} else {
				retVal._11 = retVal._22 = retVal._33 = 1;
			}
			return retVal;
		}

		/// <summary>
		/// Keys and values alternate. An odd length throws IndexOutOfRangeException when the last
		/// key has no value.
		/// </summary>
		public static NameValueCollection toNameValueCollection(this string[] value) {
			var nvc = new NameValueCollection(value.Length / 2);
			for ( int i = 0; i < value.Length; i += 2 ) {
				nvc.Add(value[i], value[i + 1]);
			}
			return nvc;
		}

		public static string toString(this Vector2 v) {
			var str = new StringBuilder(64);
			str.Append(v.x.toString());
			str.Append(" ");
			str.Append(v.y.toString());
			return str.ToString();
		}
		public static string toString(this Vector3 v) {
			var str = new StringBuilder(64);
			str.Append(v.x.toString());
			str.Append(" ");
			str.Append(v.y.toString());
			str.Append(" ");
			str.Append(v.z.toString());
			return str.ToString();
		}
		// The four floats toString(this Vector4) writes; nested here so that it
		// does not clash with UnityEngine.Vector4 where the viewer imports these namespaces.
		public struct Vector4 {
			public float x;
			public float y;
			public float z;
			public float w;
		}

		/// <summary>
		/// When a builder is passed, the numbers are appended to it, and the returned string holds
		/// the builder's whole content, including any text already there.
		/// </summary>
		public static string toString(this Vector4 v, StringBuilder str = null) {
			if(str == null)
				str = new StringBuilder(64);
			str.Append(v.x.toString());
			str.Append(" ");
			str.Append(v.y.toString());
			str.Append(" ");
			str.Append(v.z.toString());
			str.Append(" ");
			str.Append(v.w.toString());
			return str.ToString();
		}

		/// <summary>
		/// Nine significant digits let every float read back exactly; for example, 0.1f is written
		/// as 0.100000001.
		/// </summary>
		public static string toString(this float v) {
			// g9 - precision 9 digits
			return v.ToString("g9", CultureInfo.InvariantCulture.NumberFormat);
		}

		/// <summary>
		/// An empty array gives an empty string. Otherwise the numbers are joined by single spaces
		/// with none at either end, so {1, 2, 3} gives "1 2 3".
		/// </summary>
		public static string toString(this ulong[] arr) {
			if( arr.Length == 0 ) {
				return "";
			}
			var str = new StringBuilder(arr.Length * 2);
			str.Append(arr[0]);
			for( int i = 1; i < arr.Length; i++ ) {
				str.Append(" ");
				str.Append(arr[i]);
			}
			return str.ToString();
		}

		public static string toString(this int[] arr) {
			if( arr.Length == 0 ) {
				return "";
			}
			var str = new StringBuilder(arr.Length * 2);
			str.Append(arr[0]);
			for( int i = 1; i < arr.Length; i++ ) {
				str.Append(" ");
				str.Append(arr[i]);
			}
			return str.ToString();
		}

		public static string toString(this Color value) {
			var      str = new StringBuilder(64);
			str.Append(value.r.toString());
			str.Append(" ");
			str.Append(value.g.toString());
			str.Append(" ");
			str.Append(value.b.toString());
			str.Append(" ");
			str.Append(value.a.toString());
			return str.ToString();
		}

		/// <summary>
		/// Each colour adds four numbers, so the result is one flat list four times the array
		/// length. Colours are told apart only by position.
		/// </summary>
		public static string toString(this Color[] arr) {
			if( arr.Length == 0 ) {
				return "";
			}
			var str = new StringBuilder(arr.Length * 2);
			str.Append(arr[0].toString());
			for( int i = 1; i < arr.Length; i++ ) {
				str.Append(" ");
				str.Append(arr[i].toString());
			}
			return str.ToString();
		}

		public static string toString(this ralveto.Matrix3x3 v) {
			var str = new StringBuilder(128);
			str.Append(v._11.toString());
			str.Append(" ");
			str.Append(v._12.toString());
			str.Append(" ");
			str.Append(v._13.toString());
			str.Append(" ");
			
			str.Append(v._21.toString());
			str.Append(" ");
			str.Append(v._22.toString());
			str.Append(" ");
			str.Append(v._23.toString());
			str.Append(" ");
			
			str.Append(v._31.toString());
			str.Append(" ");
			str.Append(v._32.toString());
			str.Append(" ");
			str.Append(v._33.toString());
			return str.ToString();
		}

		/// <summary>
		/// Each key and each value is followed by the delimiter, so the result always ends with
		/// one.
		/// </summary>
		public static string toString(this IDictionary<string, string> v) {
			var str = new StringBuilder(v.Count * 32);
			foreach( var kv in v ) {
				str.Append(kv.Key);
				str.Append(dictDelimeter);
				str.Append(kv.Value);
				str.Append(dictDelimeter);
			}
			return str.ToString();
		}

		public static string toString(this HashSet<ulong> v) {
			var str = new StringBuilder(v.Count * 20);
			foreach( var kv in v ) {
				str.Append(kv.ToString(CultureInfo.InvariantCulture));
				str.Append(dictDelimeter);
			}
			return str.ToString();
		}

		/// <summary>
		/// Splitting drops empty pieces, so the trailing delimiter that toString writes does no
		/// harm. Pieces that are not ulongs are skipped silently, and the result is always true.
		/// </summary>
		public static bool tryParse(this string s, out HashSet<ulong> v) {
			v = new HashSet<ulong>(UInt64Comparer.Instance);
			var arr = s.Split(new [] { dictDelimeter}, StringSplitOptions.RemoveEmptyEntries);
			foreach( var str in arr ) {
				ulong lv;
				if( ulong.TryParse(str, out lv) ) {
					v.Add(lv);
				}
			}
			return true;
		}

		/// <summary>
		/// Strings are hashed as strings; anything else is passed on as a byte array.
		/// </summary>
		internal static ulong getHash(object data) {
			var str = data as string;
			if( str != null ) {
				return Hash.Long(str, 0);
			}
			return Hash.Long(data as byte[], 0);
		}

		static  StringBuilder sb = new StringBuilder();
		static  StringBuilder sb2 = new StringBuilder();

		/// <summary>
		/// The unit is picked by size, all under the lock on the shared sb2. Below 10 KiB it shows
		/// KB to three significant digits in the current culture, so 1536 gives 1.5 KB. Below 1 MiB
		/// it shows whole KB, so 500000 gives 488 KB. Below 100 MiB it shows whole KB with a space
		/// before the last three digits, so 5000000 gives 4 882 KB. Anything larger shows whole MB,
		/// so 200000000 gives 190 MB.
		/// </summary>
		public static string ToSizeString(this long n) {
			lock( sb2 ) {
				sb2.Length = 0;
				if( n < 10 << 10 ) {
					sb2.Append((1f * n / 1024).ToString("g3", CultureInfo.CurrentCulture));
					sb2.Append(" KB");
				} else if( n < 1 << 20 ) {
					sb2.Append(n >> 10);
					sb2.Append(" KB");
				} else if( n < 100 << 20 ) {
					sb2.Append(n >> 10);
					// Inserting three places from the end is sound here because this branch always
					// has at least four digits; its smallest value is 1024.
					sb2.Insert(sb2.Length - 3, ' ');
					sb2.Append(" KB");
				} else {
					sb2.Append(n >> 20);
					sb2.Append(" MB");
				}
				return sb2.ToString();
			}
		}
	}
}
