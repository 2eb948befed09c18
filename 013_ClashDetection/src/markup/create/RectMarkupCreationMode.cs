/*
 * Rectangle tool, tied to the toolbar rectangle button and selecting its shape after creation;
 * shapes start from MPRect.CreateDummy of type RECT with the context's aux data.
 */
using aux;
using markup.create;

namespace markup.create
{
    public class RectMarkupCreationMode : SimpleMarkupCreationMode<MPRect>
    {
        public RectMarkupCreationMode(IContext context)
            : base(context, context.toolbar.rectangle, true)
        {
        }

        protected override MPRect Constuctor()
        {
            return MPRect.CreateDummy(eRectType.RECT, this.context.GetAuxData());
        }

        public override bool OverrideRectModeClicked()
        {
            return true;
        }
    }

}
