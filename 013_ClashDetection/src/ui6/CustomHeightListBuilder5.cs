/*
 * Adapts the shared custom-height list builder to a Unity ScrollRect: items go under the
 * ScrollRect's content, and the visible height is the viewport's height. Scroll position and area
 * height are read and written through ScrollRect helpers.
 */
using UnityEngine;
using UnityEngine.UI;


namespace ui6
{
	public class CustomHeightListBuilder5 : CustomHeightListBuilder {
		[SerializeField] public ScrollRect scrollView;

		protected override Transform Content => scrollView.content;


		//-------------------------------------------
		//
		//-------------------------------------------

		protected override float GetContentHeight() {
			return scrollView.viewport.rect.height;
		}

		protected override float GetScrollPosition() {
			return scrollView.TopOffset();
		}

		protected override void SetScrollPosition( float pos ) {
			scrollView.SetTopOffset( pos );
		}


		protected override bool SetAreaHeight( float areaHeight ) {
			return UIHelper.SetAreaHeight( areaHeight, scrollView, scrollView.content, scrollView.transform as RectTransform );
		}
	}
}
