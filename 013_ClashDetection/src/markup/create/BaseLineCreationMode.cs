/*
 * A shared base for the line and arrow creation modes. It fixes the shape type to MPArrow and
 * passes the toolbar button and select-after-creation flag through unchanged.
 */
using UnityEngine;
using markup.create;
using aux;

namespace markup.create
{
	public abstract class BaseLineCreationMode : SimpleMarkupCreationMode<MPArrow>
	{
		public BaseLineCreationMode(IContext context, ui.common.ToggleButton2 toolbarButton, bool selectShapeAfterCreation)
			: base(context, toolbarButton, selectShapeAfterCreation)
		{

		}
	}
}
