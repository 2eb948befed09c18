/*
 * Polyline creation mode. A click and a drag start both open a CreatingPolylineSubmode at the
 * pointer. The submode's ReturnToRegularMode event is forwarded to EnterToRegularMode, which
 * leaves creation when the submode finishes.
 */
using UnityEngine;
using input2;

namespace Measurements2D 
{
    public class CreatingPolylineMode : MeasureCreationMode 
    {
        protected override ModesToolbar.eModeType currentMode => ModesToolbar.eModeType.CREATE_POLYLINE;

        public CreatingPolylineMode (SheetMeasurement.Context context) : base (context)
        {
        }

        protected override MPMeasurement GetDummyMP()
        {
            // The dummy polyline is spawned at the local origin rather than at any pointer
            // position.
            return context.SpawnOpenedMPAtLocalPoint(Vector2.zero);
        }

        protected override ICreationSubmode GetCurrentCreationSubmodeByClick(Vector2 creationPoint)
        {
            var submode = new CreatingPolylineSubmode(context, creationPoint);
            submode.ReturnToRegularMode += () => EnterToRegularMode();
            return submode;
        }

        protected override ICreationSubmode GetCurrentCreationSubmodeByDragStart(Vector2 creationPoint, Vector2 delta)
        {
            var submode = new CreatingPolylineSubmode(context, creationPoint);
            submode.ReturnToRegularMode += () => EnterToRegularMode();
            return submode;
        }
    }
}
