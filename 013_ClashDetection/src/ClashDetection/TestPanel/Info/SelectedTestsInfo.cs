/*
 * Shows how many clash tests are selected, and Visible toggles this component's own GameObject.
 */
using aux;
using info;
using UnityEngine;

namespace ClashDetection.TestPanel.Info
{
	public class SelectedTestsInfo : MonoBehaviour, IRefreshableBy<int> {
		[SerializeField] private RectTransform selectionLabelHolder = null;
		[SerializeField] private ZText selectionLabel = null;
		
		
		public bool Visible {
			get => gameObject.activeSelf;
			set => gameObject.SetActive(value);
		}
		
		
		public void Refresh(int selectionCount) {
			// The label holder hides when exactly one test is selected and shows for 0 or several
			// tests; a count of 5 is inserted into the format as "<b>5</b>".
			selectionLabelHolder.gameObject.SetActive(selectionCount != 1);
			selectionLabel.text = string.Format(UserText.ClashTestInfo_XSelectedTestsFormat, "<b>" + selectionCount + "</b>");
		}
	}
}
