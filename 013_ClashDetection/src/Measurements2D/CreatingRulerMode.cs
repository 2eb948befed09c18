/*
 * Sets up the shared measurement-creation flow for rulers. The idle dummy shape is a line spawned
 * at the local origin. A click or a drag start on empty space opens a CreatingRulerSubmode at the
 * given point, and that submode's ReturnToRegularMode event puts this mode back into its idle
 * submode.
 */
using UnityEngine;

namespace Measurements2D
{
  public class CreatingRulerMode : MeasureCreationMode
  {
    protected override ModesToolbar.eModeType currentMode
    {
      get
      {
        return ModesToolbar.eModeType.CREATE_RULER;
      }
    }

    public CreatingRulerMode(SheetMeasurement.Context context)
      : base(context)
    {
    }

    protected override MPMeasurement GetDummyMP()
    {
      return context.SpawnLineMPAtLocalPoint(Vector2.zero);
    }

    protected override ICreationSubmode GetCurrentCreationSubmodeByClick(Vector2 creationPoint)
    {
      CreatingRulerSubmode measurementSubmode = new CreatingRulerSubmode(context, creationPoint);
      // Each new submode gets its own handler; EnterToRegularMode spawns a fresh dummy and,
      // through SetCurrentSubmode, closes this submode.
      measurementSubmode.ReturnToRegularMode += delegate
      {
        EnterToRegularMode();
      };

      return measurementSubmode;
    }

    protected override ICreationSubmode GetCurrentCreationSubmodeByDragStart(Vector2 creationPoint, Vector2 delta)
    {
      CreatingRulerSubmode measurementSubmode = new CreatingRulerSubmode(context, creationPoint);
      measurementSubmode.ReturnToRegularMode += delegate
      {
        EnterToRegularMode();
      };

      return measurementSubmode;
    }
  }
}
