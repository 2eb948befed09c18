/*
 * Ellipse creation mode: the toolbar's ellipse control is passed to the shared simple creation
 * mode, which builds each new shape from a dummy ellipse-type MPRect using the context's auxiliary
 * UI data.
 */
using UnityEngine;
using iGUI;
using markup.create;

namespace markup.create
{
    // Рисование эллипса по двум точкам.
    public class EllipseMarkupCreationMode : SimpleMarkupCreationMode<MPRect>
    {
        public EllipseMarkupCreationMode(IContext context) : base(context, context.toolbar.ellipse, true)
        {
        }

        protected override MPRect Constuctor()
        {
            return MPRect.CreateDummy(eRectType.ELLIPSE, context.GetAuxData());
        }

        public override bool OverrideEllipseModeClicked()
        {
            return true;
        }
    }
}
