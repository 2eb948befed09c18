/*
 * Wires polyline creation to the toolbar's polyline entry. It supplies MPPolyline shapes built
 * from dummy data plus aux data. On a drag start, or a click with no markup passed, it builds and
 * subscribes a PolylineMarkupCreatingSubMode.
 */
using System;
using UnityEngine;

namespace markup.create
{
    /// <summary>
    /// mode for working on Polyline creation process
    /// </summary>
    public class PolylineMarkupCreationMode : MarkupCreationMode<MPPolyline>
    {

        public PolylineMarkupCreationMode(IContext context) : base(context, context.toolbar.polyline, true) { }

        protected override MPPolyline Constuctor()
        {
            return new MPPolyline(PolylineMarkupData.CreateDummy(), context.GetAuxData());
        }

        protected override IMarkupCreationSubMode CreatingModeGetterByDragStart(Vector2 mousefrom, Vector2 delta)
        {
            var mp = new PolylineMarkupCreatingSubMode(context, ConstuctorWithProps, mousefrom, delta);
            SubscribeCreatingMode(mp);
            return mp;
        }

        protected override Func<IMarkupCreationSubMode> GetCreationModeGetterByClick(Vector2 mouse, IEditableMarkup mp)
        {
            // Only a click with no markup passed yields a getter. The sub mode is built when the
            // getter runs, and it captures this click position.
            if (mp == null) return () =>
            {
                var shape = new PolylineMarkupCreatingSubMode(context, ConstuctorWithProps, mouse);
                SubscribeCreatingMode(shape);
                return shape;
            };
            return null;
        }

        public override bool OverridePolylineModeClicked()
        {
            return true;
        }
    }
}
