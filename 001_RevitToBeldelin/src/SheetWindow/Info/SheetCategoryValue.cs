/*
 * Immutable sort and group key that is blank, text or an integer, with a display string in Value.
 * Comparison puts blank values last, orders two integers by number, and otherwise compares the
 * display strings ordinally. Equality checks the kind first.
 */
using System;
using System.Globalization;

namespace RevitToBeldelin.SheetWindow.Info
{
	public readonly struct SheetCategoryValue : IComparable<SheetCategoryValue>, IEquatable<SheetCategoryValue>
	{
		private readonly EType _type;
		private readonly int _intValue;

		#region Public

		public string Value { get; }

		/// <summary>
		/// Null, empty or whitespace-only text becomes the blank kind, with the localized
		/// placeholder as Value, so " " equals None.
		/// </summary>
		public SheetCategoryValue(string value)
		{
			_intValue = 0;

			if (!string.IsNullOrWhiteSpace(value))
			{
				_type = EType.String;
				Value = value;
			}
			else
			{
				_type = EType.None;
				Value = BlankString;
			}
		}

		public SheetCategoryValue(int value)
		{
			_type = EType.Integer;
			_intValue = value;
			Value = _intValue.ToString(NumberFormatInfo.InvariantInfo);
		}

		#endregion

		#region Internal

		/// <summary>
		/// Example: integers 9 and 10 compare as 9 &lt; 10. Integer 10 against the text "9"
		/// compares ordinally, so "10" sorts before "9".
		/// </summary>
		public int CompareTo(SheetCategoryValue other)
		{
			if (_type == EType.None)
			{
				return other._type == EType.None ? 0 : 1;
			}

			if (other._type == EType.None)
			{
				return -1;
			}

			if (_type == other._type && _type == EType.Integer)
			{
				return _intValue.CompareTo(other._intValue);
			}

			return string.CompareOrdinal(Value, other.Value);
		}

		private static string BlankString { get; } = $"<{LocResources.Resources.None}>";

		public static SheetCategoryValue None = new SheetCategoryValue((string) null);

		#endregion

		#region Equals

		public override int GetHashCode()
		{
			var hash = 17;

			hash = hash * 37 + (Value == null ? 0 : Value.GetHashCode());
			hash = hash * 37 + _type.GetHashCode();
			hash = hash * 37 + _intValue.GetHashCode();

			return hash;
		}

		public override bool Equals(object other)
		{
			return other is SheetCategoryValue cat && Equals(cat);
		}

		/// <summary>
		/// Integer 5 and the text "5" share the same Value, yet they are unequal because their
		/// kinds differ.
		/// </summary>
		public bool Equals(SheetCategoryValue other)
		{
			if (_type != other._type)
			{
				return false;
			}

			if (_type == EType.None)
			{
				return true;
			}

			if (_type == EType.Integer)
			{
				return _intValue == other._intValue;
			}

			return Value == other.Value;
		}

		#endregion
	}
}
