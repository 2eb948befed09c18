/*
 * Shows one button whose visibility and interactability come from RefreshData, and forwards its
 * clicks as OnButtonClick.
 */
using System;
using info;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.TestPanel.Info
{
	public class SingleButtonInfo : MonoBehaviour, IRefreshableBy<SingleButtonInfo.RefreshData> {
		[SerializeField] private GameObject holder = null;
		[SerializeField] private Button     button = null;

		public event Action OnButtonClick;
		

		public bool Visible {
			get => holder.activeSelf;
			set => holder.SetActive(value);
		}


		private void Awake() {
			// The listener is added in Awake, so clicks are forwarded only after the component has
			// awoken.
			button.onClick.AddListener(Button_OnClick);
		}

		
		public void Refresh(RefreshData refreshData) {
			// Visibility is applied to the holder object rather than to the button itself.
			Visible = refreshData.isVisible;
			button.interactable = refreshData.isInteractable;
		}
		
		private void Button_OnClick() {
			OnButtonClick?.Invoke();
		}


		public struct RefreshData {
			public bool isVisible;
			public bool isInteractable;
		}
	}
}
