/*
 * Adds to the base style controller by coloring its listed labels and backgrounds with the normal,
 * hover or passive color from two ColorSets, which the color scheme fills. It also applies the
 * font scheme to the labels. Awake runs the base wiring, then RefreshAppearence, then forwards
 * clicks from the area button to clickCallback, clickCallback2 and the inspector onClick actions,
 * in that order.
 */
using System;
using System.Collections.Generic;
using iGUI;
using UnityEngine;
using Object = UnityEngine.Object;

[ExecuteInEditMode]
public class iGUIElementController : iGUIStyleController
{
	/// <summary>
	/// GetComponent runs on first access and its result is cached in _container.
	/// </summary>
	public iGUIElement container
	{
		get
		{
			if (_container == null)
			{
				_container = GetComponent<iGUIElement>();
			}
			return _container;
		}
	}

	[SerializeField] private List<iGUILabel> labelElements = new List<iGUILabel>();
	[SerializeField] private List<iGUIElement> backgroundElements = new List<iGUIElement>();
	[SerializeField] public ColorSet labelColors = new ColorSet();
	[SerializeField] public ColorSet backgroundColors = new ColorSet();

	private iGUIElement _container;

	public iGUIAction[] onClick;
	[NonSerialized, HideInInspector]
	public iGUIEventCallback clickCallback;
	[HideInInspector]
	public event Action clickCallback2;

	protected override void Awake()
	{
		base.Awake();
		RefreshAppearence();
		// area was already looked up in the children by base Awake when it was not assigned.
		if (area != null)
		{
			area.clickCallback += OnClickAction;
		}
	}

	private void OnClickAction(iGUIElement caller)
	{
		clickCallback?.Invoke(caller);
		clickCallback2?.Invoke();
		// onClick actions run in array order, and null entries are skipped.
		foreach (var action in onClick)
		{
			if (action != null)
			{
				action.act(caller);
			}
		}
	}

	/// <summary>
	/// None returns before RefreshStyle, leaving the current colors in place. Every other scheme
	/// sets three colors per set and then restyles.
	/// </summary>
	protected override void SetColorScheme(ColorSchemeEnum scheme)
	{
		switch (scheme)
		{
			case ColorSchemeEnum.OnGray:
				labelColors.SetColors(ColorsDef.gb_def, ColorsDef.gb_over, ColorsDef.gb_dis);
				backgroundColors.SetColors(ColorsDef.gb_def, ColorsDef.gb_over, ColorsDef.gb_dis);
				break;
			case ColorSchemeEnum.OnWhite:
				labelColors.SetColors(ColorsDef.wb_def_text, ColorsDef.wb_over, ColorsDef.wb_dis);
				backgroundColors.SetColors(ColorsDef.wb_def, ColorsDef.wb_over, ColorsDef.wb_dis);
				break;
			case ColorSchemeEnum.OnBlack:
				labelColors.SetColors(ColorsDef.bb_def, ColorsDef.bb_over, ColorsDef.bb_dis);
				backgroundColors.SetColors(ColorsDef.bb_def, ColorsDef.bb_over, ColorsDef.bb_dis);
				break;
			case ColorSchemeEnum.None:
				return;
		}
		RefreshStyle();
	}

	protected override void SetFontSheme(FontSchemeEnum scheme)
	{
		// This checks the fontScheme field, not the argument. RefreshAppearence passes that field,
		// so the two agree on that path.
		if (fontScheme == FontSchemeEnum.None)
		{
			return;
		}

		switch (scheme)
		{
			case FontSchemeEnum.FontLight14:
				labelElements.ForEach(label =>
					{
						SetFont(label, FontsDef.RobotoLight, FontsDef.FontSize14);
					});
				break;
			case FontSchemeEnum.FontBold14:
				labelElements.ForEach(label =>
				{
					SetFont(label, FontsDef.RobotoBold, FontsDef.FontSize14);
				});
				break;
			case FontSchemeEnum.FontMedium14:
				labelElements.ForEach(label =>
				{
					SetFont(label, FontsDef.RobotoMedium, FontsDef.FontSize14);
				});
				break;
			case FontSchemeEnum.FontRegular14:
				labelElements.ForEach(label =>
				{
					SetFont(label, FontsDef.RobotoRegular, FontsDef.FontSize14);
				});
				break;
			default:
				Debug.LogWarning("unknown font");
				break;
		}
	}

	protected override void SetNormalStyle()
	{
		base.SetNormalStyle();
		// The base hooks are empty, so only SetStyle has any effect here.
		SetStyle(labelColors.normalColor, backgroundColors.normalColor);
	}

	protected override void SetHoverStyle()
	{
		base.SetHoverStyle();
		SetStyle(labelColors.hoverColor, backgroundColors.hoverColor);
	}

	protected override void SetPassiveStyle()
	{
		base.SetPassiveStyle();
		SetStyle(labelColors.passiveColor, backgroundColors.passiveColor);
		
	}

	/// <summary>
	/// Every label gets the same label color, and every background gets the same background color.
	/// </summary>
	private void SetStyle(Color lableColor, Color backgroundColor)
	{
		labelElements.ForEach(e =>
			{
				e.labelColor = lableColor;
			});
		backgroundElements.ForEach(e =>
			{
				e.backgroundColor = backgroundColor;
			});
	}
}
