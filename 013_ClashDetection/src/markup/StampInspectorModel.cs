/*
 * Connects the stamp pin inspector UI to a StampEditableShape. Visibility, colour and size changes
 * each record a history entry through the IHistorySaver and apply the new value to the shape. Each
 * change then raises OnModelWasChanged so the inspector can refresh.
 */
using iGUI;
using System;
using markup.create;
using aux;

namespace markup
{
#pragma warning disable 67
	public class StampInspectorModel : IInspectorModel
	{
		public event Action OnModelWasChanged;

		private markup.create.StampEditableShape shape;
		private markup.create.IHistorySaver manager;

		public StampInspectorModel(markup.create.StampEditableShape shape, markup.create.IHistorySaver manager)
		{
			this.shape = shape;
			this.manager = manager;
		}

		public bool ShapeVisible { get { return shape.PinVisible; } }

		public void ChangeVisibility()
		{
			shape.PinVisible = !shape.PinVisible;
			// After the flip, !PinVisible is the old value, so the history entry receives the
			// values in (old, new) order.
			aux.MarkupHelper.SaveStampVisibilityHistoryChanged(manager, shape, !shape.PinVisible, shape.PinVisible);
			if (OnModelWasChanged != null)
				OnModelWasChanged();
		}

		public ColorTypeEnum Color
		{
			get { return shape.PinColor; }
			set
			{
				// Skipping an unchanged colour keeps empty entries out of the history.
				if (shape.PinColor == value)
					return;
				aux.MarkupHelper.SaveStampPinColorPropChanged(manager, shape, shape.PinColor, value);
				shape.PinColor = value;
				if (OnModelWasChanged != null)
					OnModelWasChanged();
			}
		}

		public void ChangeSize(float speed)
		{
			if (UnityEngine.Mathf.Approximately(speed, 0f))
				return;
			float oldVal = shape.PinSize;
			// The size grows by a fraction of itself per second, scaled by the frame time. For
			// example, size 2, speed 0.5 and deltaTime 0.02 give 2 + 2 * 0.5 * 0.02 = 2.02 before
			// clamping.
			float newVal = MarkupHelper.ClampPinSize(oldVal + oldVal * speed * UnityEngine.Time.deltaTime);
			// When the clamp holds the size at its limit, nothing is recorded, so holding the
			// slider at the limit adds no history.
			if (UnityEngine.Mathf.Approximately(oldVal, newVal))
				return;
			aux.MarkupHelper.SaveStampPinSizeHistoryChanged(manager, shape, oldVal, newVal);
			shape.PinSize = newVal;
			if (OnModelWasChanged != null)
				OnModelWasChanged();
		}


		public void SaveShapeProps()
		{
			if (this.shape == null) {
				UnityEngine.Debug.LogError("SaveShapeProps shape == null");
				return;
			}
			shape.SaveProps ();
		}
	}
}
