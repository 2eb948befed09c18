/*
 * Groups the views of the six create-issue fields and shows or hides them together by toggling
 * holder. SetTotalAvailableWidth removes the layout's horizontal padding and passes the rest to
 * the two list fields. For example, 400 with 16 of padding on each side leaves 368.
 */
using info;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.IssueAutomation.Advanced
{
	public class CreateIssueActionView : MonoBehaviour
	{
		[Header("Layout")]
		[SerializeField] private GameObject holder;
		[SerializeField] private VerticalLayoutGroup holderLayout;

		[Header("Fields")]
		[SerializeField] public StampEditableInfo stampInfo;
		[SerializeField] public PriorityEditableInfo priorityInfo;
		[SerializeField] public CommonEditableInfo deadlineInfo;
		[SerializeField] public CommonEditableInfo assigneeInfo;
		[SerializeField] public ListEditableInfo watchersInfo;
		[SerializeField] public ListEditableInfo tagsInfo;

		public bool Visible
		{
			// Reads activeSelf, the holder's own flag, so a holder under an inactive parent still
			// reports true.
			get { return holder.activeSelf; }
			set { holder.SetActive(value); }
		}

		public void SetTotalAvailableWidth(float totalAvailableWidth)
		{
			var totalContentWidth = totalAvailableWidth - holderLayout.padding.horizontal;
			watchersInfo.SetTotalAvailableWidth(totalContentWidth);
			tagsInfo.SetTotalAvailableWidth(totalContentWidth);
		}
	}
}
