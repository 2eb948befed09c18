/*
 * Text creation mode: it reuses the rect creation flow with the toolbar's text button, builds
 * TEXT-type dummy rects, and takes over text-mode clicks.
 */
using UnityEngine;

namespace markup.create
{
	public class TextMarkupCreationMode : SimpleMarkupCreationMode<MPRect>
	{
		public TextMarkupCreationMode(IContext context)
			: base(context, context.toolbar.text, true)
		{
		}

		protected override MPRect Constuctor()
		{
			return MPRect.CreateDummy(eRectType.TEXT, context.GetAuxData());
		}
		public override bool OverrideTextModeClicked()
		{
			return true;
		}
	}
}
