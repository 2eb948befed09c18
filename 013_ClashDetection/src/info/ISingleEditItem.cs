/*
 * Single-issue edit item with an id, an optional clash pair, a view and an accessibility refresh.
 */
namespace info {
	public interface ISingleEditItem {
		string Id { get; }
		ClashPair? clashId { get; }
		void View(MarkerInfoGuiElements ge);
		void RefreshFieldsAccessibility();
	}
}
