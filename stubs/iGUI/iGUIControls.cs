// Stand-in for the iGUI asset (immediate-mode GUI framework for Unity): label, button, image, text and custom controls.
using UnityEngine;

namespace iGUI
{
	public class iGUILabel : iGUIElement
	{
		protected override void customDraw()
		{
			if (e != null && e.type == EventType.Repaint)
				GUI.Label(rect, label, style);
		}
	}

	/// <summary>A button: a press and release inside its rect fires clickCallback.</summary>
	public class iGUIButton : iGUIElement
	{
		[System.NonSerialized]
		public iGUIEventCallback clickCallback;

		protected override void customDraw()
		{
			if (GUI.Button(rect, label, style))
				FireOnClick();
		}

		// a press and release inside its rect, or the host's click on it (the example player's `click`, a message: blank
		// controls are not laid out to be hit)
		void FireOnClick()
		{
			if (passive) return;
			executeEvent("Click");
			if (clickCallback != null)
				clickCallback(this);
		}
	}

	public class iGUIImage : iGUIElement
	{
		public Texture image;
		public Vector2 scale = Vector2.one;

		protected override void customDraw()
		{
			if (image != null && e != null && e.type == EventType.Repaint)
				GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width * scale.x, rect.height * scale.y), image);
		}
	}

	/// <summary>A multi-line text element; its text is label.text.</summary>
	public class iGUITextarea : iGUIElement
	{
		protected override void customDraw()
		{
			if (e != null && e.type == EventType.Repaint)
				GUI.Label(rect, label, style);
		}
	}

	/// <summary>Base of elements that draw themselves in customDraw.</summary>
	public class iGUICustomElement : iGUIElement
	{
	}

	/// <summary>A tab that is selected or not.</summary>
	public class iGUICustomTab : iGUICustomElement
	{
		public bool selected;

		public void Select()
		{
			selected = true;
		}

		public void UnSelect()
		{
			selected = false;
		}
	}

	/// <summary>A tab page: selecting it enables it.</summary>
	public class iGUICustomPanel : iGUICustomContainer
	{
		public void Select()
		{
			setEnabled(true);
		}

		public void UnSelect()
		{
			setEnabled(false);
		}
	}
}
