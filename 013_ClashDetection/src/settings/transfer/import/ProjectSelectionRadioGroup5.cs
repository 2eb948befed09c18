/*
 * Concrete radio group of project items used by the dropdown.
 */
using ui5;

namespace settings.transfer.import
{
	public sealed class ProjectSelectionRadioGroup5 : DynamicRadioGroupBase5<ProjectWrapper, ProjectSelectionItemView>
	{
	}
}
