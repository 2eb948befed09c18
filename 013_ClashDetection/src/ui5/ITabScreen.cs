using UnityEngine;

namespace ui5
{
	/// <summary>
	/// A tab of a tabbed screen, as the tab animation shows and hides it.
	/// </summary>
	public interface ITabScreen
	{
		RectTransform Holder { get; }
		void ViewWillAppear();
		void ViewDidAppear();
		void ViewWillDisappear();
		void ViewDidDisappear();
	}
}
