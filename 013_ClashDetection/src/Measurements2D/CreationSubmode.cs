/*
 * Base class for the submodes that build one measurement shape: it owns the in-progress shape and
 * adapts gesture callbacks to the abstract Internal* hooks. It also wires the inspector's delete
 * and close buttons to discarding the shape and raising ReturnToRegularMode. Subclasses set
 * creatingMP and call SubscribeToInspector in their constructors; Close later unsubscribes and
 * removes the shape unless TryEndCreating has already handed it off. Drag and finish-drag apply
 * border scrolling and the same touch offset before delegating, while wheel, zoom and right-click
 * are declined.
 */
using aux;
using System;
using UnityEngine;
using input2;

namespace Measurements2D
{
  public abstract class CreationSubmode : ICreationSubmode, IAdvancedGestureHandler, IGestureHandler
  {
    public event System.Action ReturnToRegularMode;

    protected SheetMeasurement.Context context;
    /// <summary>
    /// In-progress shape; set to null once creation ends.
    /// </summary>
    public MPMeasurement creatingMP;

    protected const int snapTreshold = 144;

    public CreationSubmode(SheetMeasurement.Context context)
    {
      this.context = context;
    }

    public virtual void Activate()
    {
    }

    /// <summary>
    /// A zero-length last segment (last two vertices equal, e.g. a click right on the start point)
    /// is ignored and creation continues; otherwise the shape is finalized, detached from this
    /// submode and selected in default mode.
    /// </summary>
    protected void TryEndCreating()
    {
      if (!creatingMP.IsLastTwoVerticesEquals())
      {
        creatingMP.EndCreating();
        MPMeasurement createdMp = creatingMP;
        // Cleared before the mode switch so RemoveCreatingMP in a later Close leaves the finished
        // shape alone.
        creatingMP = null;
        context.SelectMPAndEnterToDefaultMode(createdMp);
      }
    }

    protected void RemoveLastPoint()
    {
      // Needs at least one vertex; a three-point shape becomes its first two points.
      Vector2[] shortened = new Vector2[creatingMP.vertices.Length - 1];
      Array.Copy(creatingMP.vertices, shortened, shortened.Length);
      creatingMP.SetPosition(shortened);
    }

    protected void CallReturnToRegularModeEvent()
    {
      ReturnToRegularMode?.Invoke();
    }

    public void Close()
    {
      UnsubscribeFromInspector();

      RemoveCreatingMP();
    }

    protected void SubscribeToInspector()
    {
      context.Inspector.OpenWithShape(creatingMP, true);
      context.Inspector.OnDeleteClicked += OnDeleteButton_ClickHandler;
      context.Inspector.OnCloseClicked += OnDeleteButton_ClickHandler;
    }

    protected void UnsubscribeFromInspector()
    {
      context.Inspector.SetIsVisible(false);
      context.Inspector.OnDeleteClicked -= OnDeleteButton_ClickHandler;
      context.Inspector.OnCloseClicked -= OnDeleteButton_ClickHandler;
    }

    /// <summary>
    /// Bound to both the delete and the close button: either one discards the unfinished shape and
    /// asks the owner to return to its idle submode.
    /// </summary>
    private void OnDeleteButton_ClickHandler()
    {
      context.RemoveMarkup(creatingMP);
      CallReturnToRegularModeEvent();
    }

    public void Consume(IReusableData inputData)
    {
      InnerConsume(inputData);
    }

    protected virtual void InnerConsume(IReusableData inputData)
    {
    }

    protected Vector2 UIMousePosToLocal(Vector2 mouse)
    {
      return context.UIMousePosToLocal(mouse);
    }

    protected Vector2 GetSnappedPoint(Vector2 targetPoint, Vector2 relativePoint, bool isShift)
    {
      return context.GetSnappedPoint(targetPoint, relativePoint, isShift);
    }

    public bool BlockMouseDown(Vector2 mouse)
    {
      return false;
    }

    public bool Click(Vector2 mouse)
    {
      return InternalClick(mouse);
    }

    public bool DoubleClick(Vector2 mouse)
    {
      return InternalDoubleClick(mouse);
    }

    protected virtual bool InternalDoubleClick(Vector2 mouse)
    {
      return false;
    }

    public void Drag(Vector2 mouseFrom, Vector2 delta)
    {
      context.TryScrollOnBorder(mouseFrom);
      if (context.IsFingerTouch())
      {
        // FinishDrag applies the same offset, so the point that ends a drag matches the last
        // dragged point.
        mouseFrom.y += 40f;
      }

      InternalDrag(mouseFrom, delta);
    }

    public bool DragStart(Vector2 mouseFrom, Vector2 delta)
    {
      return InternalDragStart(mouseFrom, delta);
    }

    public void FinishDrag()
    {
      // FinishDrag receives no position, so the current pointer is read and converted from screen
      // to UI coordinates.
      Vector2 mouse = UnityHelpers.AdoptScreenToUI(Input.mousePosition);
      if (context.IsFingerTouch())
      {
        mouse.y += 40f;
      }
      InternalFinishDrag(mouse);
    }

    public bool Hover(Vector2 mouse)
    {
      context.TryScrollOnBorder(mouse);
      return InternalHover(mouse);
    }

    public bool Press(Vector2 mouse)
    {
      return true;
    }

    public void PressUp()
    {
    }

    public virtual bool RightClick(Vector2 mouse)
    {
      return false;
    }

    public bool Wheel(Vector2 center, float value)
    {
      return false;
    }
    public bool ZoomGesture(Vector2 center, float value)
    {
      return false;
    }

    protected void RemoveCreatingMP()
    {
      if (creatingMP != null)
      {
        context.RemoveMarkup(creatingMP);
      }
    }

    protected abstract bool InternalClick(Vector2 mouse);
    protected abstract bool InternalDragStart(Vector2 mouse, Vector2 delta);
    protected abstract void InternalDrag(Vector2 mouse, Vector2 delta);
    protected abstract void InternalFinishDrag(Vector2 mouse);
    protected abstract bool InternalHover(Vector2 mouse);
  }
}
