/*
 * A creation mode for callout markups. It builds MPCallout shapes from dummy data, uses the
 * toolbar's callout button and selects the shape once it is created.
 */
using UnityEngine;

namespace markup.create
{
	public class CalloutMarkupCreationMode : SimpleMarkupCreationMode<MPCallout>
	{
		public CalloutMarkupCreationMode(IContext context) : base(context, context.toolbar.callout, true)
		{

		}

		protected override MPCallout Constuctor()
		{
			return new MPCallout(CalloutMarkupData.CreateDummy(), context.GetAuxData());
		}

		public override bool OverrideCalloutModeClicked()
		{
			return true;
		}
	}
}
