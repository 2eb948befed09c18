/*
 * Info field controller with a settable expanded flag, IsExpanded.
 */
namespace ClashDetection.TestPanel.Info
{
	public interface IExpandableFieldController: IFieldController
	{
		bool		IsExpanded		{ get; set; }
	}
}
