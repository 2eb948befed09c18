using UnityEngine;

namespace ClashDetection.TestPanel.Info
{
	/// <summary>
	/// A set of nested infos,
	/// each one displaying multiple issue automation actions of the same type selected at once
	/// (and therefore without a summary value) for multiple clashes.
	/// </summary>
	public class IssueAutomationMultipleActionsInfo : MonoBehaviour {
		[SerializeField] private GameObject holder = null;
		
		/// <summary>
		/// These nested infos are public fields that callers fill and refresh directly; this class
		/// only toggles their shared holder.
		/// </summary>
		[SerializeField] public info.StampEditableInfo    stampInfo    = null;
		[SerializeField] public info.PriorityEditableInfo priorityInfo = null;
		[SerializeField] public info.CommonEditableInfo   deadlineInfo = null;
		[SerializeField] public info.CommonEditableInfo   assigneeInfo = null;


		public bool Visible {
			get => holder.activeSelf;
			set => holder.SetActive(value);
		}
	}
}
