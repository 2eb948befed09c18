/*
 * Shows one row of the appearance profiler list: a condition (property condition, search set or
 * custom selection) next to the visual operation applied to it, with remove and settings buttons.
 * Awake turns clicks and dropdown openings from the child elements into this row's own events, so
 * an owner subscribes here and not to the children. The owner pushes state back through the
 * setters, chiefly Refresh for the operation caption and colour swatch and SetConditionType for
 * which condition element is visible.
 */
using aux;
using input2;
using static SceneBuilder;
using System;
using System.Collections.Generic;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using static ralveto.Project.Props5.Search;
using vim;
using Color = UnityEngine.Color;
using Vector3 = UnityEngine.Vector3;

public class AppearanceProfilerElementVisualOperation : BaseView5
{
	public const float HEIGHT_HEADER = 24f;

	public const float HEIGHT_STANDART = 48f;

	[SerializeField]
	protected Button buttonRemove;

	[SerializeField]
	private AppProfiler.DropdownButton buttonSettings;

	[SerializeField]
	private Image colorImage;

	[SerializeField]
	private Transform selectionDataParent;

	[SerializeField]
	private Text title;

	[SerializeField]
	private AppProfiler.DropdownButton dropdownActionButton;

	[SerializeField]
	private Text dropdownActionSelectedValue;

	[SerializeField]
	private AppProfiler.CustomSelectionElement customSelectionElement;

	[SerializeField]
	private AppProfiler.SearchSetElement searchSetElement;

	[SerializeField]
	private AppProfiler.PropertyConditionElement propsConditionElement;

	[SerializeField]
	private GameObject IsChangedIcon;

	[SerializeField]
	private LayoutElement operationLayoutElement;

	[SerializeField]
	private LayoutGroup layoutGroup;

	[SerializeField]
	private LayoutElement arrowLayoutElement;

	public float PropertyConditionHeight => propsConditionElement.Height;

	public event Action OnClickRemove;

	public event Action OnClickSettings;

	public event Action OnClickOnTitle;

	public event Action OnChangeOperationClicked;

	public event Action<PropertyConditionData> OnPropertyConditionChanged;

	public event Action OnSetWarningButtonClicked;

	/// <summary>
	/// Caches the RectTransform, wires child events to this row's events and hides the colour
	/// swatch until Refresh enables it. Only the remove and settings buttons are checked for null,
	/// so every other serialized reference must be assigned on the prefab.
	/// </summary>
	private void Awake()
	{
		thisContainer = (base.transform as RectTransform);
		if (buttonRemove != null)
		{
			buttonRemove.onClick.AddListener(delegate
			{
				if (this.OnClickRemove != null)
				{
					this.OnClickRemove();
				}
			});
		}
		if (buttonSettings != null)
		{
			// OnClickSettings is raised from BeforeOpening, so its handlers run before the
			// settings dropdown is shown.
			buttonSettings.BeforeOpening += delegate
			{
				if (this.OnClickSettings != null)
				{
					this.OnClickSettings();
				}
			};
		}
		DisableColor();
		dropdownActionButton.BeforeOpening += delegate
		{
			if (this.OnChangeOperationClicked != null)
			{
				this.OnChangeOperationClicked();
			}
		};
		propsConditionElement.OnChangePropertieConditions += delegate(PropertyConditionData condition)
		{
			if (this.OnPropertyConditionChanged != null)
			{
				this.OnPropertyConditionChanged(condition);
			}
		};
		// Clicks on the custom selection element and on the search set element both surface as
		// OnClickOnTitle; SetConditionType keeps at most one of them active.
		customSelectionElement.OnClick += delegate
		{
			if (this.OnClickOnTitle != null)
			{
				this.OnClickOnTitle();
			}
		};
		searchSetElement.OnClick += delegate
		{
			if (this.OnClickOnTitle != null)
			{
				this.OnClickOnTitle();
			}
		};
		searchSetElement.OnWarningButtonClick += delegate
		{
			if (this.OnSetWarningButtonClicked != null)
			{
				this.OnSetWarningButtonClicked();
			}
		};
	}

	/// <summary>
	/// Only marks the layout dirty; Unity rebuilds it on its next layout pass, not during this
	/// call.
	/// </summary>
	public void RefreshLayoutGroup()
	{
		LayoutRebuilder.MarkLayoutForRebuild(layoutGroup.transform as RectTransform);
	}

	/// <summary>
	/// The swatch is shown only for the Color operation, so a Refresh with any other operation
	/// hides a swatch left over from an earlier Color state.
	/// </summary>
	public void Refresh(VisualOperationEnum vop, Color32 color)
	{
		GetTextAndColor(vop, color, out var enableColor, out var text);
		dropdownActionSelectedValue.text = text;
		if (enableColor)
		{
			EnableColor(color);
		}
		else
		{
			DisableColor();
		}
	}

	private void EnableColor(Color color)
	{
		// Alpha is forced to 1 so the swatch is opaque whatever alpha the rule colour carries.
		color.a = 1f;
		colorImage.color = color;
		colorImage.gameObject.SetActive(value: true);
	}

	private void DisableColor()
	{
		colorImage.gameObject.SetActive(value: false);
	}

	/// <summary>
	/// Exactly one condition element is activated for each of the three known types; a value
	/// matching none of them leaves all three hidden.
	/// </summary>
	public void SetConditionType(AppProfiler.ConditionType conditionType)
	{
		propsConditionElement.gameObject.SetActive(conditionType == AppProfiler.ConditionType.PropertyCondition);
		searchSetElement.gameObject.SetActive(conditionType == AppProfiler.ConditionType.SearchSet);
		customSelectionElement.gameObject.SetActive(conditionType == AppProfiler.ConditionType.CustomSelection);
	}

	public Vector3 GetDropdownButtonPosition()
	{
		return dropdownActionButton.transform.position;
	}

	public void SetSearchsetName(string name)
	{
		searchSetElement.SetSearchsetName(name);
	}

	public void SetPropertyCondition(PropertyConditionData cond)
	{
		propsConditionElement.SetCondition(cond);
	}

	public float GetEstimatePropertyConditionHeight(float availableWidth, string valuesCaption)
	{
		float propertyConditionAvailableWidth = GetPropertyConditionAvailableWidth(availableWidth);
		return propsConditionElement.GetEstimateHeight(propertyConditionAvailableWidth, valuesCaption);
	}

	/// <summary>
	/// Uses the same width as GetEstimatePropertyConditionHeight, then marks this row for rebuild
	/// so the new size is laid out.
	/// </summary>
	public void PropsRefreshSize(float availableWidth)
	{
		float propertyConditionAvailableWidth = GetPropertyConditionAvailableWidth(availableWidth);
		propsConditionElement.RefreshSize(propertyConditionAvailableWidth);
		LayoutRebuilder.MarkLayoutForRebuild((RectTransform)base.transform);
	}

	/// <summary>
	/// Splits the total width by the condition's share of the flexible widths, subtracts the
	/// arrow's preferred width and rounds. Example: condition flex 2, operation flex 1, total 300
	/// and arrow 20 give round(300 * 2/3 - 20) = 180.
	/// </summary>
	private float GetPropertyConditionAvailableWidth(float totalAvailableWidth)
	{
		float conditionShare = propsConditionElement.FlexibleWidth / (propsConditionElement.FlexibleWidth + operationLayoutElement.flexibleWidth);
		return Mathf.Round(totalAvailableWidth * conditionShare - arrowLayoutElement.preferredWidth);
	}

	public void SetTitle(string str)
	{
		title.text = str;
	}

	public void SetCustomSelectionBtnText(string str)
	{
		customSelectionElement.SetButtonText(str);
	}

	public void SetSearchSetIsBroken(bool value)
	{
		searchSetElement.SetIsBroken(value);
	}

	public void SetSearchSetIsChanged(bool value)
	{
		IsChangedIcon.SetActive(value);
	}

	public void SetSettingsDropdown(AppProfiler.Dropdown dropdown)
	{
		buttonSettings.SetDropdown(dropdown);
	}

	public void SetVisualOperationDropdown(AppProfiler.Dropdown dropdown)
	{
		dropdownActionButton.SetDropdown(dropdown);
	}

	/// <summary>
	/// Appends to the caller's list, so blockers from several rows can be gathered into one list.
	/// </summary>
	public void GetActiveGesturesBlockers(List<RectTransform> list)
	{
		propsConditionElement.GetActiveGesturesBlockers(list);
	}

	/// <summary>
	/// Moving the row closes open property condition dropdowns unless VR is forced.
	/// </summary>
	public override void SetPosition(float x, float y)
	{
		base.SetPosition(x, y);
		if (!VRManager.VRForced)
		{
			propsConditionElement.CollapseDropdowns();
		}
	}

	/// <summary>
	/// None gives a localized prompt; Transparent converts the colour to a transparency level and
	/// names that level; Color and every other operation use the operation name, with only Color
	/// enabling the swatch.
	/// </summary>
	private static void GetTextAndColor(VisualOperationEnum vop, Color32 color, out bool enableColor, out string text)
	{
		switch (vop)
		{
		case VisualOperationEnum.None:
			text = UserText.GetLocalizedString("Select operation");
			enableColor = false;
			break;
		case VisualOperationEnum.Transparent:
		{
			TransparencyV5.Level level = TransparencyV5.Color2Level(color);
			text = TransparencyOperationName(level);
			enableColor = false;
			break;
		}
		case VisualOperationEnum.Color:
			text = GetOperationName(vop);
			enableColor = true;
			break;
		default:
			text = GetOperationName(vop);
			enableColor = false;
			break;
		}
	}

	private static string TransparencyOperationName(TransparencyV5.Level level)
	{
		return TransparencyV5.GetLocalizedTransparencyCaption(level);
	}

	private static string GetOperationName(VisualOperationEnum op)
	{
		return UserText.GetVisualOperationName(op);
	}
}
