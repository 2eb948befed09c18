/*
 * Holds one property row's data and UI state: name, value, selection, favorite flag, and the find
 * states of its name and value. Each change is copied onto the view only while a view exists, and
 * RefreshView replays all of it when a view is bound. Row height is measured from the name and
 * value text only when needed and cached until SetHeightIsDirty is called. A changed height raises
 * RequestSetListBuilderDirty. View clicks are raised again as the presenter's own events, and a
 * value containing matched links is marked clickable.
 */
using UnityEngine;
using PropsHelper;
using System;
using System.Text.RegularExpressions;
using UnityEngine.UI;
using static ralveto.Project.Props5;
using ui6;

public class PropertiesPropertyPresenter : Presenter<PropertiesElementProps>, IDrawableCustomHeight, IFilterable
{
	private const float PROPERTY_TOGGLE_WIDTH = 41f;
	private float lastHeight;

	public AttribValue attribValue;

	public event Action OnClick;
	public event Action OnToggleClick;
	public event Action OnRightClick;
	public event Action RequestSetListBuilderDirty;
	public event Action OnValueClicked;
	public string Name;

	public string Value => propData.Value;

	public bool IsSelected
	{
		get;
		private set;
	}

	private PropertiesFactory factory;
	private RectTransform viewParentRT;
	private float prefab_LeftPartWidth;
	private TextGenerator cachedTextGenerator;

	private const float PROPERTY_FIELD_WIDTH = 140f;
	private const float PROPERTY_FIELD_HEIGHT = 20f;
	private const float PROPERTY_FIELD_HEIGHT_ADD = 5f;
	private const float PROPERTY_LABEL_LEFT_PADDING = 12f;
	public float PosY;

	public bool isFavorite { get; private set; }

	/// <summary>
	/// Height is recomputed only when dirty. The flag is cleared first, so later reads return
	/// lastHeight, which RecalcHeight has just updated.
	/// </summary>
	public float height
	{
		get
		{
			if (!isHeightDirty)
			{
				return lastHeight;
			}
			isHeightDirty = false;
			return RecalcHeight();
		}
	}


	public enum FindSelectState
	{
		NONE, FINDED, SELECTED
	}

	/// <summary>
	/// The states are stored here so they survive while no view exists and can be replayed by
	/// RefreshView.
	/// </summary>
	FindSelectState nameState = FindSelectState.NONE;
	FindSelectState valueState = FindSelectState.NONE;

	public FindSelectState NameFindState
	{
		get
		{
			return nameState;
		}
		set
		{
			nameState = value;
			if (IsViewExist)
			{
				View.SetNameState(value);
			}
		}
	}

	public FindSelectState ValueFindState
	{
		get
		{
			return valueState;
		}
		set
		{
			valueState = value;
			if (IsViewExist)
			{
				View.SetValueState(value);
			}
		}
	}
	
	bool IsRemovable;

	public PropertiesPropertyPresenter(PropsHelper.PropertyData propData, PropertiesElementProps prefab, PropertiesFactory factory, RectTransform viewParentRT, bool IsRemovable) : base(prefab)
	{
		this.attribValue = propData.attribValue;
		this.propData = propData;
		this.SetValue(propData.Value);
		this.SetName(propData.Name);
		this.factory = factory;
		this.IsRemovable = IsRemovable;
		this.viewParentRT = viewParentRT;
		prefab_LeftPartWidth = prefab.PartBeforeValue;
		// The name is measured with the prefab's label and text generator, so its height can be
		// computed before any view exists.
		cachedTextGenerator = prefab.Name.cachedTextGenerator;
		NameLabel = prefab.Name;
		SetHeightIsDirty();
	}

	bool isHeightDirty = true;



	public void SetHeightIsDirty()
	{
		isHeightDirty = true;
	}

	void OnParentChangeOpenState(bool isOpen)
	{
		// While the parent category is collapsed, its properties are marked as filtered.
		isFiltered = !isOpen;
	}

	public PropsHelper.PropertyData propData;

	public void SetName(string name)
	{
		Name = name;
		if (IsViewExist)
		{
			View.SetName(name);
			View.SetHeight(height);
		}
	}

	Text NameLabel;
	public bool IsCustomProperty = false;

	private float RecalcHeight()
	{
		float min_height = PropertiesFacade.PROP_HEIGHT;
		float height = min_height;

		// Each label gets 8 units of padding. The row height is the largest of the padded name,
		// the padded value and PROP_HEIGHT.
		float valueLabelHeight = GetValueHeight() + 8;
		float nameLabelHeight = 0;

		nameLabelHeight = GetNameHeight(cachedTextGenerator) + 8;

		height = Mathf.Max(nameLabelHeight, valueLabelHeight, min_height);
		// The list builder is asked to re-layout only when the height actually changes, so
		// recalculating unchanged text causes no extra rebuild.
		if (lastHeight != height)
		{
			lastHeight = height;
			RequestSetListBuilderDirty?.Invoke();
		}

		return height;
	}

	private float GetNameHeight(TextGenerator gen)
	{
		// The name wraps inside a fixed column of 140 - 12 = 128 units.
		TextGenerationSettings settings = NameLabel.GetGenerationSettings(new Vector2(PROPERTY_FIELD_WIDTH - PROPERTY_LABEL_LEFT_PADDING, PROPERTY_FIELD_HEIGHT));
		settings.scaleFactor = RetinaSupport.uiDPIScale;
		
		gen.Populate(Name, settings);
		// Text is measured at the screen DPI scale, then divided back into UI units and rounded:
		// 44 pixels at scale 2 gives 22.
		return Mathf.Round(gen.GetPreferredHeight(Name, settings) / RetinaSupport.uiDPIScale);
	}

	private float GetValueHeight()
	{
		// Uses the bound view's value label when one exists; otherwise it takes its settings from
		// the name label.
		Text labelForUseGenerationSettings = IsViewExist? View.Value : NameLabel;
		// The value column width is the parent's current width minus the prefab's part before the
		// value, so resizing the panel changes how the value wraps.
		TextGenerationSettings settings = labelForUseGenerationSettings.GetGenerationSettings(new Vector2(viewParentRT.rect.width - prefab_LeftPartWidth, PROPERTY_FIELD_HEIGHT));
		settings.scaleFactor = RetinaSupport.uiDPIScale;
		
		float preferedHeight = new TextGenerator(propData.Value.Length).GetPreferredHeight(propData.Value, settings);

		return Mathf.Round(preferedHeight / RetinaSupport.uiDPIScale);
	}

	void OnChangeIsSelectState()
	{
		if (IsViewExist)
		{
			View.SetIsSelected(IsSelected);
		}
	}

	public void SetIsSelected(bool value)
	{
		IsSelected = value;

		if (IsViewExist)
		{
			View.SetIsSelected(value);
		}
	}
	/// <summary>
	/// Replays every cached state onto a newly bound view, because the setters skip the view while
	/// none exists.
	/// </summary>
	protected override void RefreshView()
	{
		View.SetNameState(NameFindState);
		View.SetValueState(ValueFindState);
		View.SetValue(propData.Value);
		View.SetHeight(height);
		View.SetIsSelected(IsSelected);
		View.SetIsFavorite(isFavorite);
		View.SetName(Name);
		View.SetValueIsClicked(URLs != null && URLs.Length > 0);
	}

	protected override void SubscribeForView()
	{
		SubscribeToEvents();
	}

	protected override void UnsubscribeFromView()
	{
		UnsubscribeFromEvents();
	}

	private void SubscribeToEvents()
	{
		View.OnToggleClick += OnToggleClickHandler;
		View.OnClick += OnClick_Handler;
		View.OnRightClick += RightClick_Handler;
		// Right-clicks on the row and on the value both raise OnRightClick.
		View.OnValueRightClicked += RightClick_Handler;
		View.OnValueClicked += OnValueClick_Handler;
	}

	private void UnsubscribeFromEvents()
	{
		View.OnToggleClick -= OnToggleClickHandler;
		View.OnClick -= OnClick_Handler;
		View.OnRightClick -= RightClick_Handler;
		View.OnValueRightClicked -= RightClick_Handler;
		View.OnValueClicked -= OnValueClick_Handler;
	}

	

	void OnValueClick_Handler()
	{
		OnValueClicked?.Invoke();
	}

	void OnToggleClickHandler()
	{
		OnToggleClick?.Invoke();
	}

	void OnClick_Handler()
	{
		OnClick?.Invoke();
	}

	void RightClick_Handler()
	{
		OnRightClick?.Invoke();
	}

	

	

	public void SetIsFavorite(bool value)
	{
		isFavorite = value;
		if (IsViewExist)
		{
			View.SetIsFavorite(value);
		}
	}

	public void SetValue(string str)
	{
		// URLs is an empty array, not null, when the pattern finds no match. The value is shown as
		// clickable only when at least one match was found.
		URLs = GetUrls(str);

		if (IsViewExist)
		{
			View.SetValue(str);
			View.SetValueIsClicked(URLs != null &&  URLs.Length > 0);
		}
	}

	string[] GetUrls(string str)
	{
		var matches = Regex.Matches(str, @"htt[p|ps]+\:[^\s]+");
		string[] links = new string[matches.Count];
		for (int i = 0; i < matches.Count; i++)
		{
			links[i] = matches[i].Value;
		}
		return links;
	}

	public string[] URLs;

	public bool CanRemove()
	{
		return IsRemovable;
	}

	/// <summary>
	/// Polled update. After RecalcHeight the flag is already clear, so the height getter returns
	/// the new lastHeight without measuring again.
	/// </summary>
	public void Update()
	{
		if (isHeightDirty)
		{
			isHeightDirty = false;
			RecalcHeight();
			if (IsViewExist)
			{
				View.SetHeight(height);
			}
		}
	}
	
}
