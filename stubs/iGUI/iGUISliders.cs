// Stand-in for the iGUI asset (immediate-mode GUI framework for Unity): float and int sliders.
// Pressing inside the slider fires dragStartCallback; pressing and dragging sets newValue and fires
// valueChangeCallback; releasing the mouse commits value and fires dragEndCallback.
using UnityEngine;

namespace iGUI
{
	public abstract class iGUISlider : iGUIElement
	{
		[System.NonSerialized] public iGUIEventCallback valueChangeCallback;
		[System.NonSerialized] public iGUIEventCallback dragStartCallback;
		[System.NonSerialized] public iGUIEventCallback dragEndCallback;

		bool dragging;

		/// <summary>Where the mouse lies along the slider, from 0 at min to 1 at max.</summary>
		protected abstract float fraction(Vector2 mouse);

		protected float horizontalFraction(Vector2 mouse)
		{
			return Mathf.Clamp01((mouse.x - rect.x) / rect.width);
		}

		protected float verticalFraction(Vector2 mouse)
		{
			return Mathf.Clamp01((rect.yMax - mouse.y) / rect.height);
		}

		/// <summary>Sets newValue for the dragged fraction; true when it changed.</summary>
		protected abstract bool drag(float fraction);

		/// <summary>value takes newValue.</summary>
		protected abstract void commit();

		/// <summary>
		/// This stub handles input only and draws nothing, whereas iGUI's sliders draw the slider
		/// itself.
		/// </summary>
		protected override void customDraw()
		{
			if (passive || e == null)
				return;
			if (e.type == EventType.MouseDown && rect.Contains(e.mousePosition))
			{
				dragging = true;
				if (dragStartCallback != null) dragStartCallback(this);
			}
			if (!dragging)
				return;
			if (e.type == EventType.MouseDown || e.type == EventType.MouseDrag)
			{
				if (drag(fraction(e.mousePosition)))
					if (valueChangeCallback != null) valueChangeCallback(this);
			}
			else if (e.type == EventType.MouseUp)
			{
				dragging = false;
				commit();
				if (dragEndCallback != null) dragEndCallback(this);
			}
		}
	}

	public abstract class iGUIFloatSlider : iGUISlider
	{
		public float value;
		public float newValue;
		public float min;
		public float max = 1f;
		public float allowedMin;
		public float allowedMax = 1f;
		public bool restrictValue;

		float clamp(float v)
		{
			v = Mathf.Clamp(v, min, max);
			return restrictValue ? Mathf.Clamp(v, allowedMin, allowedMax) : v;
		}

		public void setValue(float v)
		{
			value = newValue = clamp(v);
		}

		protected override bool drag(float fraction)
		{
			float dragged = clamp(min + fraction * (max - min));
			if (dragged == newValue)
				return false;
			newValue = dragged;
			return true;
		}

		protected override void commit()
		{
			value = newValue;
		}
	}

	public abstract class iGUIIntSlider : iGUISlider
	{
		public int value;
		public int newValue;
		public int min;
		public int max = 10;

		public void setValue(int v)
		{
			value = newValue = Mathf.Clamp(v, min, max);
		}

		protected override bool drag(float fraction)
		{
			int dragged = Mathf.Clamp(Mathf.RoundToInt(min + fraction * (max - min)), min, max);
			if (dragged == newValue)
				return false;
			newValue = dragged;
			return true;
		}

		protected override void commit()
		{
			value = newValue;
		}
	}

	public class iGUIFloatHorizontalSlider : iGUIFloatSlider
	{
		protected override float fraction(Vector2 mouse) => horizontalFraction(mouse);
	}

	public class iGUIFloatVerticalSlider : iGUIFloatSlider
	{
		protected override float fraction(Vector2 mouse) => verticalFraction(mouse);
	}

	public class iGUIIntHorizontalSlider : iGUIIntSlider
	{
		protected override float fraction(Vector2 mouse) => horizontalFraction(mouse);
	}

	public class iGUIIntVerticalSlider : iGUIIntSlider
	{
		protected override float fraction(Vector2 mouse) => verticalFraction(mouse);
	}
}
