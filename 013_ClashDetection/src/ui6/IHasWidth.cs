namespace ui6
{
	/// <summary>
	/// Width of a drawable laid out in a row, as IHasHeight is for a column.
	/// </summary>
	public interface IHasWidth
	{
		float width { get; }
	}
}
