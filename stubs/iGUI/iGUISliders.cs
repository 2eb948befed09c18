// Stand-in for the iGUI asset (immediate-mode GUI framework for Unity): float and int sliders.
// Pressing and dragging inside the slider sets newValue and fires valueChangeCallback; releasing the mouse commits
// value and fires dragEndCallback.
using UnityEngine;

namespace iGUI
{
	public abstract class iGUIFloatSlider : iGUIElement
	{
		public float value;
		public float newValue;
		public float min;
		public float max = 1f;
		public float allowedMin;
		public float allowedMax = 1f;
		public bool restrictValue;

		[System.NonSerialized] public iGUIEventCallback valueChangeCallback;
		[System.NonSerialized] public iGUIEventCallback dragEndCallback;

		float clamp(float v)
		{
			v = Mathf.Clamp(v, min, max);
			return restrictValue ? Mathf.Clamp(v, allowedMin, allowedMax) : v;
		}

		public void setValue(float v)
		{
			value = newValue = clamp(v);
		}

		bool dragging;

		/// <summary>Where the mouse lies along the slider, from 0 at min to 1 at max.</summary>
		protected abstract float fraction(Vector2 mouse);

		protected override void customDraw()
		{
			if (passive || e == null)
				return;
			if (e.type == EventType.MouseDown && rect.Contains(e.mousePosition))
				dragging = true;
			if (!dragging)
				return;
			if (e.type == EventType.MouseDown || e.type == EventType.MouseDrag)
			{
				float dragged = clamp(min + fraction(e.mousePosition) * (max - min));
				if (dragged != newValue)
				{
					newValue = dragged;
					if (valueChangeCallback != null) valueChangeCallback(this);
				}
			}
			else if (e.type == EventType.MouseUp)
			{
				dragging = false;
				value = newValue;
				if (dragEndCallback != null) dragEndCallback(this);
			}
		}
	}

	public abstract class iGUIIntSlider : iGUIElement
	{
		public int value;
		public int newValue;
		public int min;
		public int max = 10;

		[System.NonSerialized] public iGUIEventCallback valueChangeCallback;
		[System.NonSerialized] public iGUIEventCallback dragEndCallback;

		public void setValue(int v)
		{
			value = newValue = Mathf.Clamp(v, min, max);
		}

		bool dragging;

		/// <summary>Where the mouse lies along the slider, from 0 at min to 1 at max.</summary>
		protected abstract float fraction(Vector2 mouse);

		protected override void customDraw()
		{
			if (passive || e == null)
				return;
			if (e.type == EventType.MouseDown && rect.Contains(e.mousePosition))
				dragging = true;
			if (!dragging)
				return;
			if (e.type == EventType.MouseDown || e.type == EventType.MouseDrag)
			{
				int dragged = Mathf.Clamp(Mathf.RoundToInt(min + fraction(e.mousePosition) * (max - min)), min, max);
				if (dragged != newValue)
				{
					newValue = dragged;
					if (valueChangeCallback != null) valueChangeCallback(this);
				}
			}
			else if (e.type == EventType.MouseUp)
			{
				dragging = false;
				value = newValue;
				if (dragEndCallback != null) dragEndCallback(this);
			}
		}
	}

	public class iGUIFloatHorizontalSlider : iGUIFloatSlider
	{
		protected override float fraction(Vector2 mouse)
		{
			return Mathf.Clamp01((mouse.x - rect.x) / rect.width);
		}
	}

	public class iGUIFloatVerticalSlider : iGUIFloatSlider
	{
		protected override float fraction(Vector2 mouse)
		{
			return Mathf.Clamp01((rect.yMax - mouse.y) / rect.height);
		}
	}

	public class iGUIIntHorizontalSlider : iGUIIntSlider
	{
		protected override float fraction(Vector2 mouse)
		{
			return Mathf.Clamp01((mouse.x - rect.x) / rect.width);
		}
	}

	public class iGUIIntVerticalSlider : iGUIIntSlider
	{
		protected override float fraction(Vector2 mouse)
		{
			return Mathf.Clamp01((rect.yMax - mouse.y) / rect.height);
		}
	}
}
