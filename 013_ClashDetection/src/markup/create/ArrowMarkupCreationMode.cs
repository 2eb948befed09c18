/*
 * A creation mode for arrow markups. It builds MPArrow shapes with the constructor flag false and
 * loads the saved arrow properties. If both ends have no arrowhead, the end falls back to Type2,
 * so a new arrow always shows at least one head. It uses the toolbar's arrow button and selects
 * the shape after creation.
 */
using markup.create;
using UnityEngine;

namespace markup.create
{
	public class ArrowMarkupCreationMode : BaseLineCreationMode
	{
		public ArrowMarkupCreationMode(IContext context)
			: base(context, context.toolbar.arrow, true)
		{

		}

		protected override MPArrow Constuctor()
		{
			return new MPArrow(ArrowMarkupData.CreateDummy(), context.GetAuxData(), false);
		}

		protected override void LoadShapeProps(MPArrow arrow)
		{
			arrow.LoadArrowProps();
			if (arrow.eArrowEnd == ArrowheadTypeEnum.None && arrow.eArrowStart == ArrowheadTypeEnum.None)
			{
				arrow.eArrowEnd = ArrowheadTypeEnum.Type2;
			}
		}

		public override bool OverrideArrowModeClicked()
		{
			return true;
		}
	}
}
