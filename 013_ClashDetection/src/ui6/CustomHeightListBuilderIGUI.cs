/*
 * Adapts the shared custom-height list builder to an iGUI scroll view whose own transform holds
 * the items. Heights and vertical scroll position come straight from that view.
 */
using UnityEngine;
using iGUI;


namespace ui6
{
	public class CustomHeightListBuilderIGUI : CustomHeightListBuilder {
		[SerializeField] iGUIScrollView scrollView;

		protected override Transform Content => scrollView.transform;


		//-------------------------------------------
		//
		//-------------------------------------------

		public void SetScrollContainerPassive( bool passive ) {
			scrollView.SetScrollsContainerPassive( passive );
		}


		//-------------------------------------------
		//
		//-------------------------------------------

		protected override float GetContentHeight() {
			return scrollView.rect.height;
		}

		protected override float GetScrollPosition() {
			return scrollView.scrollPosition.y;
		}

		protected override void SetScrollPosition( float pos ) {
			scrollView.setVerticalScrollPosition( pos );
		}


		/// <summary>
		/// Writes areaHeight, then refreshRect applies it; this adapter reports false in every
		/// case.
		/// </summary>
		protected override bool SetAreaHeight( float areaHeight ) {
			scrollView.areaHeight = areaHeight;
			scrollView.refreshRect();
			return false;
		}
	}
}
