namespace ui5
{
	/// <summary>
	/// An item that a list or a combo box shows by its title.
	/// </summary>
	public interface INamed
	{
		string Title { get; }
	}
}
