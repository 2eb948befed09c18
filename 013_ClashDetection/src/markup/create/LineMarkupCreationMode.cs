/*
 * A creation mode for plain lines. It reuses MPArrow with the constructor flag true and loads the
 * saved line properties, then forces both arrowheads to None, so saved arrow settings never give a
 * line a head. It uses the toolbar's line button and does not select the shape after creation.
 */
using markup.create;
using UnityEngine;

namespace markup.create
{
	public class LineMarkupCreationMode : BaseLineCreationMode
	{
		public LineMarkupCreationMode(IContext context)
			: base(context, context.toolbar.line, false)
		{

		}

		protected override MPArrow Constuctor()
		{
			return new MPArrow(ArrowMarkupData.CreateDummy(), context.GetAuxData(), true);
		}

		protected override void LoadShapeProps(MPArrow arrow)
		{
			arrow.LoadLineProps();
			arrow.eArrowEnd = ArrowheadTypeEnum.None;
			arrow.eArrowStart = ArrowheadTypeEnum.None;
		}

		public override bool OverrideLineModeClicked()
		{
			return true;
		}
	}
}
