/*
 * Base class that listens to an iGUIAreaButton's passive, activation, hover, hot and mouse-up
 * events and calls one of three virtual style hooks. It also has virtual font and color scheme
 * setters for subclasses. RefreshStyle decides the state: passive first, then mouse-over,
 * otherwise normal. Without an area, the normal style is always used.
 */
using iGUI;
using UnityEngine;

[ExecuteInEditMode]
public class iGUIStyleController : MonoBehaviour
{
	[SerializeField] public iGUIAreaButton area;
	[SerializeField] public ColorSchemeEnum currentScheme;

	[SerializeField] protected FontSchemeEnum fontScheme = FontSchemeEnum.None;

	[SerializeField] private bool refresh;

	/// <summary>
	/// An area not assigned in the inspector is searched for in the children. Handlers are attached
	/// only if one is found.
	/// </summary>
	protected virtual void Awake()
	{
		if (area == null)
		{
			area = GetComponentInChildren<iGUIAreaButton>();
		}

		if (area != null)
		{
			area.onBecomePassiveCallback += OnBecomePassive;
			area.onActivatedCallback += OnActivated;
			area.mouseOverCallback += MouseOver;
			area.mouseOutCallback += MouseOut;
			area.onHot += OnBecomeHot;
			area.onMouseUp += OnMouseUp;
		}
	}

	private void OnDisable()
	{
		RefreshStyle();
	}

	public bool Passive
	{
		get
		{
			return area != null && area.Passive;
		}
		// Without an area, the setter applies the style directly, yet the getter still returns
		// false.
		set
		{
			if (area != null)
			{
				area.Passive = value;
			}
			else if (value)
			{
				SetPassiveStyle();
			}
			else
			{
				SetNormalStyle();
			}
		}
	}

	public void RefreshAppearence()
	{
		SetFontSheme(fontScheme);
		SetColorScheme(currentScheme);
		RefreshStyle();
	}

	protected virtual void SetNormalStyle()
	{
	}

	protected virtual void SetHoverStyle()
	{
	}
	
	protected virtual void SetPassiveStyle()
	{
	}

	protected virtual void SetFontSheme(FontSchemeEnum sheme)
	{
	}

	protected virtual void SetColorScheme(ColorSchemeEnum sheme)
	{
	}

	public void Apply()
	{
		RefreshStyle();
	}

	protected void RefreshStyle()
	{
		if (area == null)
		{
			SetNormalStyle();
			return;
		}

		if (Passive)
		{
			SetPassiveStyle();
		}
		else if (area.isMouseOver)
		{
			SetHoverStyle();
		}
		else
		{
			SetNormalStyle();
		}
	}

	protected void SetFont(iGUILabel label, Font font, int size)
	{
		label.style.font = font;
		label.style.fontSize = size;
	}

	private void OnBecomePassive(iGUIElement caller)
	{
		RefreshStyle();
	}

	private void OnActivated(iGUIElement caller)
	{
		RefreshStyle();
	}

	/// <summary>
	/// Passive elements ignore hover events, so they keep the passive look.
	/// </summary>
	void MouseOver(iGUIElement caller)
	{
		if (area.Passive)
		{
			return;
		}
		RefreshStyle();
	}

	void MouseOut(iGUIElement caller)
	{
		if (area.Passive)
		{
			return;
		}
		RefreshStyle();
	}
	void OnBecomeHot(iGUIElement caller)
	{
		if (area.Passive)
		{
			return;
		}
		// The hot state is shown with the hover style directly, without going through
		// RefreshStyle.
		SetHoverStyle();
	}
	void OnMouseUp(iGUIElement caller)
	{
		if (area.Passive)
		{
			return;
		}
		// If the element is hidden after mouse-up, it resets to normal instead of checking
		// mouse-over.
		if (!area.IsVisible())
		{
			SetNormalStyle();
		}
		else
		{
			RefreshStyle();
		}
	}
}
