/*
 * Selection contracts: markup that draws its selection, and a recyclable handle with selected
 * state and position.
 */
namespace markup
{
	public interface ISelectableMarkup : IDrawbleMarkup
	{
		bool ShowSelection { get; set; }
		void DrawSelection();
	}
	
	public interface ISelectionHandle : IRecyclable {
		void ToggleSelection(bool selected);
		void SetPosition(UnityEngine.Vector2 pos);
		UnityEngine.Vector2 getPosition();
	}
}
