// New in the build: the part of DynamicRadioGroupBase5 that draws one visible row (the windowed RepaintNode calls it).
namespace ui5 {
	public abstract partial class DynamicRadioGroupBase5<DataType, View> {
		/// <summary>
		/// Spawns (or reuses) the row's view at y below the top, in sibling order, and shows whether
		/// it is the selected item.
		/// </summary>
		private void RepaintNode(DataType model, float y, int siblingIndex) {
			var node = Spawn(model, ContentHolder);
			if (node == null) return;

			node.SiblingIndex.Value = siblingIndex;
			node.IsSelected.Value = equalityComparer.Equals(model, SelectedItem);

			var rectTransform = node.RectTransform;
			var position = rectTransform.anchoredPosition;
			position.y = -y;
			rectTransform.anchoredPosition = position;

			node.FireRepaintRequest();
		}
	}
}
