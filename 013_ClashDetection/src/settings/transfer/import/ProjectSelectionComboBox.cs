/*
 * Project dropdown that locks itself when only one project is offered.
 */
using System.Collections.Generic;
using UnityEngine;

namespace settings.transfer.import
{
	public class ProjectSelectionComboBox : OneSelectToggleDropdownWithCanvas<ProjectWrapper>
	{
		[Header("Custom Options")]
		[SerializeField]
		private int maxVisibleElements;

		public void Refresh(List<ProjectWrapper> elements)
		{
			// A single project is preselected at index 0 and the list is made non-interactive;
			// otherwise nothing is selected (-1) and the user must choose.
			if (elements.Count == 1)
			{
				Refresh(elements, maxVisibleElements, 0);
				Interactable = false;
			}
			else
			{
				Refresh(elements, maxVisibleElements, -1);
				Interactable = true;
			}
		}

		public void DeselectItem()
		{
			// Index -1 means no selection.
			SelectByIndex(-1);
		}
	}
}
