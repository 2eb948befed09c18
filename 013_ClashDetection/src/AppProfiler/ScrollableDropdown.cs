/*
 * Dropdown variant that hands row display to a CustomHeightListBuilder5 linked to the shared
 * presenter list. The builder is active only while the dropdown is visible, and each Show scrolls
 * it back to the top.
 */
using aux;
using ui6;
using UnityEngine;

namespace AppProfiler
{
	public class ScrollableDropdown : Dropdown
	{
		[SerializeField]
		private CustomHeightListBuilder5 listBuilder;

		protected override void Awake()
		{
			base.Awake();

			var elementProvider = new ElementsHolderCustom<IDropdownElement>(presenters);
			listBuilder.LinkList(elementProvider);

			isVisible.SetHandlerAndRefresh(value => 
			{
				listBuilder.IsActive = value;
			});
		}

		protected override void Show()
		{
			base.Show();
			listBuilder.ScrollToTop();
		}

		protected override void ChangeHeightOfContent(float height)
        {
			// Only the content's height changes; its width is kept.
			var size = content.sizeDelta;
			size.y = height;
			content.sizeDelta = size;
		}

		protected override void RefreshPresentersView()
		{
			// Marks the builder dirty instead of refreshing presenter views one by one.
			listBuilder.SetDirty();
		}
	}
}
