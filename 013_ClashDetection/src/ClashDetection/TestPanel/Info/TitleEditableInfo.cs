/*
 * Shows a clash test's title under the shared field header and uses a CanvasGroup to hide the edit
 * button area when the field is view-only.
 */
using System;
using info;
using ui6;
using UnityEngine;

namespace ClashDetection.TestPanel.Info
{
	/// <summary>Displays an editable title for a clash test</summary>
	public class TitleEditableInfo : MonoBehaviour, ISingleEditFieldView<TitleEditableInfo.RefreshData> {
		[SerializeField] private ClashTestFieldEditableInfo baseInfo = null;
		[SerializeField] private ZText titleLabel = null;
		[SerializeField] private CanvasGroup editBtnHider = null;

		public event Action OnExpandClick {
			add { baseInfo.OnExpandClick += value; }
			remove { baseInfo.OnExpandClick -= value; }
		}

		public event Action OnEditClick {
			add { baseInfo.OnEditClick += value; }
			remove { baseInfo.OnEditClick -= value; }
		}

		public event Action OnTick {
			add { baseInfo.OnTick += value; }
			remove { baseInfo.OnTick -= value; }
		}
		
		public bool Visible {
			get => baseInfo.Visible;
			set => baseInfo.Visible = value;
		}
		

		public void Refresh(RefreshData refreshData) {
			titleLabel.text = refreshData.titleCaption;
			
			baseInfo.Refresh(refreshData.baseData);

			// View-only gives 0 and editable gives 1, and the same number is used as the
			// CanvasGroup alpha. View-only therefore fully hides the edit area and makes it
			// non-interactive, while it still keeps its layout space.
			int hasInput = refreshData.baseData.isViewOnly ? 0 : 1;
			
			editBtnHider.alpha = hasInput;
			editBtnHider.interactable = hasInput > 0;
		}
		
		
		public struct RefreshData {
			public string titleCaption;

			public ClashTestFieldEditableInfo.RefreshData baseData;
		}
	}
}
