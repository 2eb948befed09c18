/*
 * Info field contract: render into marker GUI elements and recompute its accessibility.
 */
namespace info {
	public interface ICommonInfoField {
		void View(MarkerInfoGuiElements ge);
		void RefreshAccessibility();
	}
}
