/*
 * Base for the modes that create measurements. It keeps one active submode and forwards gestures
 * to it, starting in an idle RegularSubmode that shows a dummy shape in the inspector. When that
 * submode reports a click or drag start on empty space, the subclass builds a creation submode,
 * which replaces the idle one. Creation submodes come back through EnterToRegularMode, which
 * spawns a fresh dummy. Escape is checked here before input reaches the submode and returns the
 * sheet to default mode.
 */
using aux;
using input2;
using System.Collections.Generic;
using UnityEngine;

namespace Measurements2D
{
  public abstract class MeasureCreationMode : IMode, IAdvancedGestureHandler, IGestureHandler
  {
    private MPMeasurement dummyShape;
    public event System.Action OnEndCreating;

    private bool isShiftSnapping
    {
      get
      {
        if (GlobalObservers.Is_Tablet.Value)
        {
          return false;
        }

        return InputHelper.IsAnyShiftPressed;
      }
    }

    protected SheetMeasurement.Context context;

    private ICreationSubmode currentSubmode;

    private List<TriggerData> triggers;

    public MeasureCreationMode(SheetMeasurement.Context context)
    {
      this.context = context;
      // context must be assigned first, since the subclass's GetDummyMP spawns the dummy through
      // it.
      EnterToRegularMode();

      InitHotkeys();
    }

    private Vector2 InputMousePosToLocal(Vector2 mouse)
    {
      Vector2 input = UnityHelpers.AdoptScreenToUI(mouse);
      return UIMousePosToLocal(input);
    }

    private Vector2 UIMousePosToLocal(Vector2 mouse)
    {
      return context.ShapeDrawer.TransformPointToLocal(mouse);
    }

    void IMode.Activate()
    {
      context.ModesToolbar.SetCurrentMode(currentMode);
      context.SelectMP(null);
    }

    void IMode.Close()
    {
      context.HideInspector();
      context.HideSnap();

      // Closing the active submode removes whatever shape it still holds.
      currentSubmode.Close();
    }

    protected abstract ModesToolbar.eModeType currentMode { get; }

    /// <summary>
    /// Clears dummyShape, so a second call does nothing.
    /// </summary>
    private void RemoveDummyShape()
    {
      if (dummyShape != null)
      {
        context.RemoveMarkup(dummyShape);
        dummyShape = null;
      }
    }

    public void RefreshInspector(MeasurementInspector inspector)
    {
      InternalRefreshInspector(inspector);
    }

    protected virtual void InternalRefreshInspector(MeasurementInspector inspector)
    {
    }

    protected void OnEndCreatingHandler()
    {
      OnEndCreating?.Invoke();
    }

    public void EnterToCreationSubmodeByClick(Vector2 creationPoint)
    {
      var creationSubmode = GetCurrentCreationSubmodeByClick(creationPoint);
      // A null submode from the subclass leaves the idle submode and its dummy in place.
      if (creationSubmode != null)
      {
        // The inspector is hidden while a shape is being drawn.
        SetCurrentSubmode(creationSubmode, true);
        RemoveDummyShape();
      }
    }

    protected abstract ICreationSubmode GetCurrentCreationSubmodeByClick(Vector2 creationPoint);

    public void EnterToCreationSubmodeByDragStart(Vector2 mouse, Vector2 delta)
    {
      var creationSubmode = GetCurrentCreationSubmodeByDragStart(mouse, delta);
      if (creationSubmode != null)
      {
        SetCurrentSubmode(creationSubmode, true);
        RemoveDummyShape();
      }
    }

    protected abstract ICreationSubmode GetCurrentCreationSubmodeByDragStart(Vector2 creationPoint, Vector2 delta);

    /// <summary>
    /// Called from the constructor and, in subclasses such as the ruler mode, from a creation
    /// submode's ReturnToRegularMode event. Each call spawns a new dummy and makes the idle submode
    /// current, closing the previous submode.
    /// </summary>
    protected void EnterToRegularMode()
    {
      dummyShape = GetDummyMP();
      SetCurrentSubmode(RegularSubmodeGetter(dummyShape), false);
    }

    protected abstract MPMeasurement GetDummyMP();

    /// <summary>
    /// Wires the idle submode's empty-space events to the two entry methods above.
    /// </summary>
    private RegularSubmode RegularSubmodeGetter(MPMeasurement mp)
    {
      var rulerCreationMode = new RegularSubmode(mp, context);
      rulerCreationMode.OnClickUnderEmptySpace += EnterToCreationSubmodeByClick;
      rulerCreationMode.OnDragStartUnderEmptySpace += EnterToCreationSubmodeByDragStart;

      return rulerCreationMode;
    }

    /// <summary>
    /// Closes the previous submode before the new one's Activate runs. A null mode is allowed and
    /// leaves no submode active. The inspector is hidden for creation submodes and shown for the
    /// idle one.
    /// </summary>
    protected void SetCurrentSubmode(ICreationSubmode mode, bool hideInspector)
    {
      if (currentSubmode != null)
      {
        currentSubmode.Close();
      }

      currentSubmode = mode;

      if (currentSubmode != null)
      {
        currentSubmode.Activate();
      }
      if (hideInspector)
      {
        context.HideInspector();
      }
      else
      {
        context.ShowInspector();
      }
    }

    private void InitHotkeys()
    {
      triggers = new List<TriggerData>()
      {
        new TriggerData
        (
          "Escape",

          EscapeKeyHandler,

          new[]
          {
            new HotKeyConfig
            (
              KeyCode.Escape,

              HotkeyOptions.FullMatch_Blocker_NotLetter
            )
          }
        )
      };
    }

    private void EscapeKeyHandler()
    {
      context.EnterToDefaultMode();
    }

    public void Consume(IReusableData inputData)
    {
      // Hotkeys are checked first; the input is still passed to the submode afterwards.
      Strategy.Consume(inputData, triggers);
      currentSubmode.Consume(inputData);
    }

    public bool Click(Vector2 mouse)
    {
      return currentSubmode.Click(mouse);
    }

    public void Drag(Vector2 mouse, Vector2 delta)
    {
      currentSubmode.Drag(mouse, delta);
    }

    public void FinishDrag()
    {
      currentSubmode.FinishDrag();
    }

    public bool Hover(Vector2 mouse)
    {
      return currentSubmode.Hover(mouse);
    }

    public bool DragStart(Vector2 mouse, Vector2 delta)
    {
      return currentSubmode.DragStart(mouse, delta);
    }

    public bool BlockMouseDown(Vector2 mouse)
    {
      return currentSubmode.BlockMouseDown(mouse);
    }

    public bool DoubleClick(Vector2 mouse)
    {
      return currentSubmode.DoubleClick(mouse);
    }

    public bool Press(Vector2 mouse)
    {
      return currentSubmode.Press(mouse);
    }

    public void PressUp()
    {
    }

    public bool RightClick(Vector2 mouse)
    {
      return currentSubmode.RightClick(mouse);
    }

    public bool Wheel(Vector2 center, float value)
    {
      return currentSubmode.Wheel(center, value);
    }
    public bool ZoomGesture(Vector2 center, float value)
    {
      return currentSubmode.ZoomGesture(center, value);
    }
  }
}
