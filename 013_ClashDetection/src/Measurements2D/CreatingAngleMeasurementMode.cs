/*
 * Angle-measurement creation mode. A click and a drag start both do the same thing: they open a
 * CreatingAngleSubmode at the pointer. The submode's ReturnToRegularMode event is wired to
 * EnterToRegularMode, so this mode leaves creation once the submode reports it has finished.
 */
namespace Measurements2D 
{
    using UnityEngine;
    
    public class CreatingAngleMeasurementMode : MeasureCreationMode 
    {
        protected override ModesToolbar.eModeType currentMode => ModesToolbar.eModeType.CREATE_ANGLE;

        public CreatingAngleMeasurementMode(SheetMeasurement.Context context) : base(context)
        {
        }

        protected override ICreationSubmode GetCurrentCreationSubmodeByClick(Vector2 creationPoint)
        {
            var submode = new CreatingAngleSubmode(context, creationPoint);
            submode.ReturnToRegularMode += ()=> EnterToRegularMode();
            return submode;
        }

        protected override ICreationSubmode GetCurrentCreationSubmodeByDragStart(Vector2 creationPoint, Vector2 delta)
        {
            var submode = new CreatingAngleSubmode(context, creationPoint);
            submode.ReturnToRegularMode += ()=> EnterToRegularMode();
            return submode;
        }

        protected override MPMeasurement GetDummyMP()
        {
            // The dummy angle is spawned at the local origin and is not tied to any pointer
            // position.
            return context.SpawnAngleMPAtLocalPoint(Vector2.zero);
        }
    }
}
