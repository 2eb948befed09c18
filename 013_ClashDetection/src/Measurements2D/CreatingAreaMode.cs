/*
 * Area-measurement creation mode. A click starts a free-form polygon submode. A drag start starts
 * a rectangle submode anchored at the drag origin. Both submodes signal completion through
 * ReturnToRegularMode, which puts this mode back into regular mode.
 */
namespace Measurements2D
{
    using UnityEngine;

    public class CreatingAreaMode : MeasureCreationMode 
    {
        protected override ModesToolbar.eModeType currentMode => ModesToolbar.eModeType.CREATE_AREA;

        public CreatingAreaMode (SheetMeasurement.Context context) : base (context)
        {
        }

        protected override MPMeasurement GetDummyMP()
        {
            // The dummy area is spawned at the local origin, independent of any pointer position.
            return context.SpawnAreaMPAtLocalPoint(Vector2.zero);
        }

        protected override ICreationSubmode GetCurrentCreationSubmodeByClick(Vector2 creationPoint)
        {
            var submode = new CreatingPolygonSubmode(context, creationPoint);
            submode.ReturnToRegularMode += () => EnterToRegularMode();
            return submode;
        }

        protected override ICreationSubmode GetCurrentCreationSubmodeByDragStart(Vector2 creationPoint, Vector2 delta)
        {
            var submode = new CreatingRectangleSubmode(context, creationPoint);
            submode.ReturnToRegularMode += () => EnterToRegularMode();
            return submode;
        }
    }
}
