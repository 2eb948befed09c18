/*
 * Fills a panel caption with one of two localized texts, chosen by whether the loaded project is
 * local, and formats each with a shared highlighted name; text is re-read on language change only
 * while the panel is marked active.
 */
using aux;
using UnityEngine;
using Daltalia.Localization;

namespace ClashDetection
{
	public class NoEvvirelPlusPanelController : MonoBehaviour
	{
		[SerializeField]
		private NoEvvirelPlusPanelView view;

		private bool isActive;

		private void Awake()
		{
			LocalizationImpl.Instance.OnLanguageWasChanged += RefreshLocalization;
			RefreshCaption();
		}

		public void SetIsActive(bool value)
		{
			isActive = value;
		}

		public void RefreshCaption()
		{
			string caption = null;
			if (LoadedProject.Instance.IsLocal)
			{
				caption = string.Format(UserText.ClashDetection_NotAvailableOnLocalProjects, ClashTestsRightsHelper.NormeraPlusRed);
			}
			else
			{
				// Format index 0 receives a line break and index 1 the highlighted name.
				caption = string.Format(UserText.ClashDetection_NoEvvirelPlusCaption, "\r\n", ClashTestsRightsHelper.NormeraPlusRed);
			}
			view.Caption.text = caption;
		}

		private void RefreshLocalization()
		{
			if (isActive)
			{
				RefreshCaption();
			}
		}
	}
}
