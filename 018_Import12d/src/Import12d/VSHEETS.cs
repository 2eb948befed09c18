/*
 * Sets up a plans exporter with empty viewpoint and sheet lists, using the category name Sheet and
 * the .pdf extension for sheets.
 */
using System.Collections.Generic;
using amazon.lib;

namespace Import12d
{
	public class VSHEETS : ralveto.PlansExporter
	{
		public VSHEETS(vimexp.Project vibProject) : base(vibProject)
		{
			viewpoints = new vim.SViewPoints();
			viewpoints.viewpoints = new List<vim.SViewPoint>();
			sheets = new vim.SSheetsImport()
			{
				Items = new List<vim.SSheetImport>()
			};
		}

		public override string SheetCategoryName => "Sheet";
		public override string SheetExt { get => ".pdf"; protected set { } }
	}
}
