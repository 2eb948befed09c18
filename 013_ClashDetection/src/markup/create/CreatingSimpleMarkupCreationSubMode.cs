/*
 * Runs while a new shape is being dragged out. The constructor builds the shape, anchors it at the
 * mouse, adds it to the context, and hands it to a drag component as if a handle drag had already
 * started. It also opens the shape's inspector. Later Drag calls reshape the shape. FinishDrag
 * commits it, records creation history and passes it to OnCreated, while Close removes a shape
 * that was never finished. Most other input methods return true to report the input as handled
 * without acting.
 */
using System;
using UnityEngine;

namespace markup.create
{
	public class CreatingSimpleMarkupCreationSubMode<MP> : ICreatingSubMode<MP>, IMarkupCreationSubMode where MP : class, IEditableMarkup, ICreatableByDrag
	{
		MarkupDragComponent<IContext, MP> dragComponent;
		MP shape;
		IContext context;

		public event Action OnInspectorClose;
		public event Action OnInspectorDelete;
		public event Action<MP> OnCreated;

		public CreatingSimpleMarkupCreationSubMode(IContext context, Func<MP> constuctor, Vector2 mouseFrom, Vector2 delta)
		{
			this.context = context;

			//create shape
			shape = constuctor();
			shape.SetPositionByDragStart(context.TransformPointToLocal(mouseFrom), context.pixelWidth);
			shape.ShowSelection = true;
			// Rendering of the final shape is held back during the drag and re-enabled in
			// FinishDrag.
			shape.UpdateRenderShape = false;

			HandleData handleData = shape.GetCreationHandleData();
			this.context.AddMarkup(shape);

			dragComponent = new MarkupDragComponent<IContext, MP>(context, context.clickStrategy.selectedClickStrategy);
			// Control handles stay hidden while the shape is first being drawn.
			dragComponent.controlHandlesVisible = false;

			// Injecting the creation handle makes the first Drag move that handle, as if the user
			// had grabbed it.
			dragComponent.InjectDragStarted(shape, handleData, delta);

			shape.CallInspector(context, false, new InspectorOpenData()
			{
				HandleCloseClick = HandeInspectorCloseClick,
				HandleDeleteClick = HandleInspectorDeleteClick
			});

			CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
		}

		public void Close()
		{
			// Listeners are dropped first, so no callbacks reach the owner during or after
			// closing.
			OnInspectorClose = null;
			OnInspectorDelete = null;
			OnCreated = null;
			dragComponent.FinishDrag();
			context.CloseInspector();
			// shape is still set only if FinishDrag never committed it, so Close after a finished
			// drag leaves the committed shape in place.
			if (shape != null)
			{
				context.RemoveMarkup(shape);
				shape = null;
			}
		}

		public bool DragStart(Vector2 mouseFrom, Vector2 delta)
		{

			return true;
		}

		public void Drag(Vector2 mouseFrom, Vector2 delta)
		{
			dragComponent.Drag(shape, mouseFrom, delta);

		}

		public void FinishDrag()
		{
			dragComponent.FinishDrag();

			if (shape != null)
			{
				shape.ShowSelection = false;
				shape.UpdateRenderShape = true;

				aux.MarkupHelper.SaveCreatedMarkupHistory(context, shape);

				MP res = shape;
				// shape is cleared before OnCreated runs, so a Close triggered from that handler
				// cannot remove the committed shape.
				shape = null;
				if (res.StatisticsEvent.HasValue)
					Statistics.AddStat(res.StatisticsEvent.Value);
				if (OnCreated != null)
					OnCreated(res);

			}
		}

		private void HandeInspectorCloseClick()
		{
			if (OnInspectorClose != null)
				OnInspectorClose();
		}

		private void HandleInspectorDeleteClick()
		{
			if (OnInspectorDelete != null)
				OnInspectorDelete();
		}

		public bool Click(Vector2 mouse)
		{
			return true;
		}

		public bool DoubleClick(Vector2 mouse)
		{
			return true;
		}

		public void HandleDeletingMarkupViaHistory(IEditableMarkup shape)
		{
			// Only the shape currently being created is affected. Any other shape is ignored.
			if (this.shape != shape) return;
			Debug.LogError("not supported");
		}

		public bool Hover(Vector2 mouse)
		{
			return true;
		}

		public void Tick()
		{
		}

		public bool BlockMouseDown(Vector2 mouse)
		{
			return false;
		}

		public bool Press(Vector2 mouse)
		{
			return true;
		}

		public bool Wheel(Vector2 center, float value)
		{
			return false;
		}

		public bool ZoomGesture(Vector2 center, float value)
		{
			return false;
		}


		public IEditableMarkup PasteMarkup(IRawData clipboardMarkup)
		{
			return null;
		}

		public IEditableMarkup GetSelectedMarkup()
		{
			return null;
		}
	}
}
