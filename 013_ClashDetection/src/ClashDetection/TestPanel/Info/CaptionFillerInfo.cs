/*
 * Shows a single caption label and hides its holder whenever the caption is null or empty, though
 * the text is still assigned in that case.
 */
using info;
using UnityEngine;

namespace ClashDetection.TestPanel.Info
{
	public class CaptionFillerInfo : MonoBehaviour, IRefreshableBy<string> {
		[SerializeField] private GameObject holder = null;
		[SerializeField] private ZText     label = null;

		public bool Visible {
			get => holder.activeSelf;
			set => holder.SetActive(value);
		}
		
		public void Refresh(string caption) {
			Visible = !string.IsNullOrEmpty(caption);
			label.text = caption;
		}
	}
}
