// Types of the product's private sqlite-net fork that the sqlite-net-pcl package lacks. NoRowId marks a
// table the fork created WITHOUT ROWID; the package's CreateTable ignores it (no caller depends on the
// rowid being absent). IIcuTransliterator is the interface the host's ICU transliterator implements.
using System;

namespace SQLite
{
	[AttributeUsage(AttributeTargets.Class)]
	public class NoRowIdAttribute : Attribute
	{
	}

	/// <summary>
	/// Folds text for comparisons: C ignores case, D diacritics, W character widths, and the combined
	/// names fold several at once.
	/// </summary>
	public interface IIcuTransliterator
	{
		string C(string from);
		string D(string from);
		string W(string from);
		string CD(string from);
		string CDW(string from);
		string CW(string from);
		string DW(string from);
	}
}
