/*
 * Polygon creation mode tied to the toolbar's polygon entry. A drag start, or a click with no
 * markup passed, builds a PolygonMarkupCreatingSubMode around a shape from ConstuctorWithProps and
 * subscribes to it.
 */
using System;
using UnityEngine;

namespace markup.create
{
    
    public class PolygonMarkupCreationMode : MarkupCreationMode<MPPolygon>
    {

        public PolygonMarkupCreationMode(IContext context) : base(context, context.toolbar.polygon, true) { }

        protected override MPPolygon Constuctor()
        {
            return new MPPolygon(PolygonMarkupData.CreateDummy(), context.GetAuxData());
        }

        protected override IMarkupCreationSubMode CreatingModeGetterByDragStart(Vector2 mousefrom, Vector2 delta)
        {
            var mp = new PolygonMarkupCreatingSubMode(context, ConstuctorWithProps, mousefrom, delta);
            SubscribeCreatingMode(mp);
            return mp;
        }

        protected override Func<IMarkupCreationSubMode> GetCreationModeGetterByClick(Vector2 mouse, IEditableMarkup mp)
        {
            // With a markup passed, this returns null. Otherwise the returned getter builds the
            // sub mode only when it is invoked, using this click position.
            if (mp == null) return () =>
            {
                var shape = new PolygonMarkupCreatingSubMode(context, ConstuctorWithProps, mouse);
                SubscribeCreatingMode(shape);
                return shape;
            };
            return null;
        }

        public override bool OverridePolygonModeClicked()
        {
            return true;
        }
    }
}
