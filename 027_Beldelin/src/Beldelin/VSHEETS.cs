/*
 * Sets the plan exporter to place sheets in the "Sheet" category with a ".pdf" extension; values
 * assigned to SheetExt are ignored.
 */
namespace Beldelin
{
	public class VSHEETS : ralveto.PlansExporter
	{
		public VSHEETS(vimexp.Project vibProject) : base(vibProject)
		{
		}

		public override string SheetCategoryName => "Sheet";

		public override string SheetExt
		{
			get => ".pdf";
			protected set { }
		}
	};
}
