// Stand-in for the iGUI asset (immediate-mode GUI framework for Unity): the element base class.
// An element keeps its layout rect, look, enabled state and callbacks; the root draws the tree each OnGUI.
using System.Collections.Generic;
using UnityEngine;

namespace iGUI
{
	public delegate void iGUIEventCallback(iGUIElement caller);

	public class iGUIElement : MonoBehaviour
	{
		/// <summary>The event being drawn, set by the root each OnGUI.</summary>
		public static Event e;

		/// <summary>Position and size inside the container: values from 0 to 1 are fractions, larger values pixels.</summary>
		public Rect positionAndSize = new Rect(0, 0, 1, 1);
		public Rect baseRect;
		public Rect rect;
		public Rect containerRect;
		public Rect scaledRect;
		public Vector2 m_center;
		public Vector2 scaledCenter;
		public bool isRectStatic = true;
		public RectOffset margin = new RectOffset();

		public GUIContent label = new GUIContent();
		public Color labelColor = Color.white;
		public GUIStyle style = new GUIStyle();
		public Color backgroundColor = Color.white;
		public float opacity = 1f;
		/// <summary>Degrees the element turns about its top-left corner; the stand-in keeps it and draws unturned.</summary>
		public float rotation;
		public int order;
		public int layer;
		public bool passive;
		public bool ignoreMouseOver;

		public iGUIContainer container;
		public iGUIRoot root;

		protected int id;
		protected List<string> eventNames = new List<string>();
		private bool initialized;
		private Vector2 positionDiff;

		[System.NonSerialized] public iGUIEventCallback enableCallback;
		[System.NonSerialized] public iGUIEventCallback disableCallback;
		[System.NonSerialized] public iGUIEventCallback mouseOverCallback;
		[System.NonSerialized] public iGUIEventCallback mouseOutCallback;
		[System.NonSerialized] public iGUIEventCallback afterDrawCallback;

		public bool isMouseOver
		{
			get { return rect.Contains(iGUIRoot.mousePositionGUI2D); }
		}

		#region layout
		public static Vector2 getRectCenter(Rect r)
		{
			return new Vector2(r.x + r.width / 2f, r.y + r.height / 2f);
		}

		public Rect generateRect(Rect inRect, Rect posAndSize)
		{
			float w = posAndSize.width <= 1f ? inRect.width * posAndSize.width : posAndSize.width;
			float h = posAndSize.height <= 1f ? inRect.height * posAndSize.height : posAndSize.height;
			w -= margin.left + margin.right;
			h -= margin.top + margin.bottom;
			float x = posAndSize.x <= 1f && posAndSize.x >= 0f ? (inRect.width - w - margin.left - margin.right) * posAndSize.x : posAndSize.x;
			float y = posAndSize.y <= 1f && posAndSize.y >= 0f ? (inRect.height - h - margin.top - margin.bottom) * posAndSize.y : posAndSize.y;
			return new Rect(inRect.x + x + margin.left + positionDiff.x, inRect.y + y + margin.top + positionDiff.y, w, h);
		}

		public virtual void refreshRect()
		{
			rect = generateRect(containerRect, positionAndSize);
			baseRect = new Rect(rect.x - positionDiff.x, rect.y - positionDiff.y, rect.width, rect.height);
			m_center = getRectCenter(rect);
			float scale = root != null ? root.dpiScale : 1f;
			scaledRect = iGUIUtil.scaleRect(rect, Vector2.zero, scale);
			scaledCenter = iGUIUtil.scalePoint(m_center, Vector2.zero, scale);
			if (!initialized)
			{
				initialized = true;
				onCreate();
				afterInit();
			}
		}

		public Vector2 getXYDiff(bool scaled)
		{
			var diff = rect.position - baseRect.position;
			return scaled && root != null ? diff * root.dpiScale : diff;
		}

		public void updatePositionDiff(Vector2 diff, bool refresh)
		{
			positionDiff += diff;
			if (refresh)
				refreshRect();
			else
				rect.position += diff;
		}

		public Rect getAbsoluteRectNonScaled()
		{
			return rect;
		}

		public Rect getAbsoluteRect()
		{
			return root != null ? iGUIUtil.scaleRect(rect, Vector2.zero, root.dpiScale) : rect;
		}

		public void setPositionAndSize(Rect value)
		{
			positionAndSize = value;
			refreshRect();
		}

		public void setPosition(Vector2 position)
		{
			positionAndSize.position = position;
			refreshRect();
		}

		public void setPositionSilent(Vector2 position)
		{
			positionAndSize.position = position;
		}

		public void setX(float x)
		{
			positionAndSize.x = x;
			refreshRect();
		}

		public void setY(float y)
		{
			positionAndSize.y = y;
			refreshRect();
		}

		public void setWidth(float width)
		{
			positionAndSize.width = width;
			refreshRect();
		}

		public void setHeight(float height)
		{
			positionAndSize.height = height;
			refreshRect();
		}

		public void setMargin(RectOffset value)
		{
			margin = value;
			refreshRect();
		}
		#endregion

		#region look and state
		public void setEnabled(bool enabled)
		{
			if (this.enabled == enabled)
				return;
			this.enabled = enabled;
			if (enabled)
			{
				if (enableCallback != null) enableCallback(this);
			}
			else if (disableCallback != null)
				disableCallback(this);
			if (container != null)
				container.refreshRect();
		}

		/// <summary>
		/// In this stub the value is only stored, and draw never reads opacity or backgroundColor;
		/// iGUI applies them when it draws the element.
		/// </summary>
		public void setOpacity(float value)
		{
			opacity = value;
		}

		public void setBackgroundColor(Color value)
		{
			backgroundColor = value;
		}

		public void setLayer(int value)
		{
			layer = value;
			if (container != null)
				container.sortItems();
		}

		/// <summary>The stand-in draws with style itself, so there is no derived style to rebuild.</summary>
		public virtual void refreshStyle()
		{
		}

		public GUIStyle getCopyStyle(string styleName)
		{
			var skin = GUI.skin;
			return skin != null ? new GUIStyle(skin.GetStyle(styleName)) : new GUIStyle();
		}
		#endregion

		#region events and actions
		public virtual void onCreate()
		{
		}

		protected virtual void afterInit()
		{
		}

		public virtual List<string> getEventNames()
		{
			eventNames.Clear();
			eventNames.Add("MouseOver");
			eventNames.Add("MouseOut");
			eventNames.Add("Enable");
			eventNames.Add("Disable");
			return eventNames;
		}

		/// <summary>Sends the event to the element's game object as a message named after it, with the element.</summary>
		public void executeEvent(string eventName)
		{
			gameObject.SendMessage(eventName, this, SendMessageOptions.DontRequireReceiver);
		}

		public void triggerEvent(string eventName)
		{
			executeEvent(eventName);
		}

		protected void initActions(iGUIAction[] actions)
		{
			if (actions == null)
				return;
			foreach (var action in actions)
				if (action != null)
					action.owner = this;
		}

		protected void executeActions(iGUIAction[] actions)
		{
			if (actions == null)
				return;
			foreach (var action in actions)
				if (action != null)
					action.startActRoutine(this);
		}
		#endregion

		#region drawing
		protected virtual void beforeDraw()
		{
		}

		protected virtual void customDraw()
		{
		}

		protected virtual void afterDraw()
		{
		}

		/// <summary>Draws this element: beforeDraw, customDraw, afterDraw, then the after-draw callback.</summary>
		public virtual void draw()
		{
			if (!enabled)
				return;
			bool over = !ignoreMouseOver && rect.Contains(iGUIRoot.mousePositionGUI2D);
			// Here a mouse-out fires only when another element takes the mouse, so moving onto
			// empty space fires none; in iGUI an element gets its mouse-out when the mouse leaves
			// it.
			if (over && iGUIRoot.mouseOverElement != this)
			{
				var previous = iGUIRoot.mouseOverElement;
				iGUIRoot.mouseOverElement = this;
				if (previous != null && previous.mouseOutCallback != null) previous.mouseOutCallback(previous);
				if (mouseOverCallback != null) mouseOverCallback(this);
			}
			beforeDraw();
			customDraw();
			drawItems();
			afterDraw();
			if (afterDrawCallback != null)
				afterDrawCallback(this);
		}

		protected virtual void drawItems()
		{
		}
		#endregion
	}
}
