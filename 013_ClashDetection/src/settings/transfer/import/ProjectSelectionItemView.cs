/*
 * Radio item that shows a project title and names its GameObject after it.
 */
using ui5;
using UnityEngine;
using UnityEngine.UI;

namespace settings.transfer.import
{
	public sealed class ProjectSelectionItemView : BaseRadioGroupItem5<ProjectWrapper>
	{
		[Header("Common")]
		[SerializeField]
		private Text titleElement;

		protected override void Repaint(ProjectWrapper model)
		{
			var title = model.Title ?? string.Empty;
			titleElement.text = title;
			// Sibling index 7 with title "Alpha" gives "0007.Alpha".
			gameObject.name = string.Format("{0:0000}.{1}", SiblingIndex.Value, title);
		}

		public override void Release()
		{
			base.Release();

			titleElement.text = string.Empty;
			// A released item is renamed so it reads as free in the hierarchy.
			gameObject.name = "__free_to_use__";
		}
	}
}
