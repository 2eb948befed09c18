/*
 * Shows a modal notice that a preset refers to items that no longer exist, listing them by type
 * and offering a clean-up button only to users allowed to change the preset. Show stores the two
 * caller callbacks, makes the window visible, builds the message text and then sizes the layout
 * from that text. The clean-up and close buttons, and Escape through the input triggers, hide the
 * window before calling the matching callback. Visibility lives in the transparency animation and
 * is mirrored into VisibleProp for the GUI message registration, and while the window is visible
 * Consume swallows all input.
 */
using aux;
using Localizer = Daltalia.Localization.LocalizationImpl;
using Debug = UnityEngine.Debug;
using System;
using System.Collections.Generic;
using System.Linq;
using iGUI;
using issue;
using issue.filter;
using input2;
using ui;
using ui.common;
using UnityEngine;

[RequireComponent(typeof(TransparencyAnimation))]
[RequireComponent(typeof(Area))]
public class BrokenPresetMessage : MonoBehaviour, IToggleConsumer
{
	/// <summary>
	/// Written only by the Visible setter and registered with iGUIHelper in Awake.
	/// </summary>
	private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();
	[SerializeField]
	private iGUIElement messageWindowContainer;

	#region layout
	[Header("layout")]
	[SerializeField]
	iGUIElement verticalContainerPanel;
	[SerializeField]
	iGUIElement top;
	[SerializeField]
	private int maxContentHeight = 200;
	[SerializeField]
	private iGUIElement middleTextContainer;
	[SerializeField]
	private iGUIElement bottom;
	#endregion

	#region input
	[Space]
	[SerializeField]
	private Element title;
	[SerializeField]
	private Element messageTitle;
	[SerializeField]
	private Element messageLabel;
	[SerializeField]
	private Element messageExplanation;
	[SerializeField]
	private iGUIScrollViewExtented scroll;
	[SerializeField]
	private Element blocker;
	[SerializeField]
	private Element removeMissingsButton;
	[SerializeField]
	private Element closeBtnButton;
	#endregion

	#region properties
	private System.Action OnRemoveMissngs;
	private System.Action OnCancel;

	private Animatable transparencyAnimation;
	private bool hasRightsToChangePreset;
	#endregion

	#region unity
	protected void Awake()
	{
		// Binds the Escape hotkey to the close button element; Consume feeds each input to this
		// list.
		triggers = new List<TriggerData>()
			{
				TriggerData.Generate(
					closeBtnButton,
					new HotKeyConfig(KeyCode.Escape)
				)
			};

		transparencyAnimation = GetComponent<Animatable>();

		// The empty handler gives the blocker a click callback that does nothing, so clicks on it
		// lead to no action.
		blocker.clickCallback += () => { };
		removeMissingsButton.clickCallback += RemoveMissingsButton_clickCallback;
		closeBtnButton.clickCallback += CloseBtnButton_clickCallback;

		iGUIHelper.RegisterIGUIMsg(VisibleProp, msg: true, client: this);
	}
	#endregion
	#region public
	/// <summary>
	/// Order matters: the rights flag is stored before Message is assigned because UpdateUI reads
	/// it to decide whether the bottom area counts toward the height, and the callbacks are stored
	/// before any early close so the cancel path can reach OnCancel.
	/// </summary>
	public void Show(PresetCore presetCore, Action OnRemoveMissngs, Action OnCancel, bool hasRightsToChangePreset)
	{
		this.hasRightsToChangePreset = hasRightsToChangePreset;
		title.Title = string.Format(UserText.PresetIsBroken, "\"" + presetCore.nameStr + "\"");

		this.OnRemoveMissngs = OnRemoveMissngs;
		this.OnCancel = OnCancel;

		messageExplanation.setEnabled(hasRightsToChangePreset);
		removeMissingsButton.setEnabled(hasRightsToChangePreset);
		Visible = true;

		// With no missing items there is nothing to show, so the window closes again at once and
		// OnCancel runs, as if the user had pressed Close.
		var missings = presetCore.GetMissingIdsLink();
		if (!missings.Any())
		{
			CloseBtnButton_clickCallback();
			return;
		}

		Localizer localization = Localizer.Instance;

		messageTitle.Title = UserText.CantApplyBrokenPreset;
		messageExplanation.Title = string.Format(UserText.FixPresetExplanation, "\"" + UserText.CleanUp + "\"");
		removeMissingsButton.Title = UserText.CleanUp;

		// Each non-empty group becomes one entry of the form "<localized type name>: <items>", and
		// every group after the first is preceded by a blank line; e.g. a type with 3 missing ids
		// that are not readable yields "Name: 3".
		bool isFirstGroup = true;
		string messageContent = "";
		foreach (var m in missings)
		{
			if (m.Value.Any())
			{
				if (!isFirstGroup)
					messageContent += "\n\n";

				var type = m.Key;
				var values = m.Value;

				// Types with readable ids get those ids listed after ValidateReadableIdsList;
				// other types only get the number of missing ids.
				if (type.IsReadableIds())
				{
					var validatedValues = ValidateReadableIdsList(type, values.ToList(), localization);
					messageContent += localization.Localize(type.GetLocalizationString()) + ": " + ListUtil.FormString(validatedValues);
				}
				else
				{
					messageContent += localization.Localize(type.GetLocalizationString()) + ": " + values.Count;
				}

				if (isFirstGroup)
					isFirstGroup = false;
			}
			else
			{
				UnityEngine.Debug.LogError("missings should not contain empty sets");
			}
		}

		Message = messageContent;
	}

	/// <summary>
	/// Only for ByStamp2, each entry equal to one fixed id string is replaced in place by the
	/// localized "&lt;Any stamp&gt;" text; other types come back unchanged. The caller passes a
	/// fresh list from ToList, so the source collection is not modified.
	/// </summary>
	private List<string> ValidateReadableIdsList(IssueFilterRuleType type, List<string> values, Daltalia.Localization.Localization localizer)
	{
		if (type == IssueFilterRuleType.ByStamp2)
			for (int i = 0; i < values.Count; i++)
				if (values[i] == "78f63fa3-0bfa-44ec-928f-5c92bab647f2")
					values[i] = localizer.Localize("<Any stamp>");

		return values;
	}
	#endregion
	#region callbacks
	private void CloseBtnButton_clickCallback()
	{
		Visible = false;

		if (OnCancel != null)
			OnCancel.Invoke();
	}

	void RemoveMissingsButton_clickCallback()
	{
		Visible = false;

		if (OnRemoveMissngs != null)
			OnRemoveMissngs.Invoke();
	}
	#endregion
	#region Message

	private string _message;

	/// <summary>
	/// Setting the message first re-lays out the window for the new text, then the label shows it.
	/// </summary>
	private string Message
	{
		get { return _message; }
		set
		{
			_message = value;
			UpdateUI(_message);

			if (messageLabel != null)
				messageLabel.Title = _message;
		}
	}
	#endregion

	/// <summary>
	/// Sizes the window to its text, capped at maxContentHeight. The label and the scroll area get
	/// the full text height, while the middle container shrinks so the text scrolls. Example: top
	/// 40, text 300 and bottom 50 give 390 &gt; 200, so the panel is 200 and the middle 200 - 40 -
	/// 50 = 110; with text 60 the total of 150 is used as is and the middle is 60.
	/// </summary>
	private void UpdateUI(string text)
	{
		var messageContent = new GUIContent(text);
		float topHeight = top.getAbsoluteRectNonScaled().height;
		// Without rights the bottom buttons are disabled in Show, so the bottom takes no height
		// here.
		float bottomHeight = (hasRightsToChangePreset) ? bottom.getAbsoluteRectNonScaled().height : 0;
		float boundsWidth = messageLabel.getAbsoluteRectNonScaled().width;
		float contentHeight = messageLabel.Style.CalcHeight(messageContent, boundsWidth);

		scroll.areaHeight = contentHeight;
		messageLabel.setHeight(contentHeight);

		float fullHeightContent = topHeight + contentHeight + bottomHeight;

		if (fullHeightContent > maxContentHeight)
		{
			verticalContainerPanel.setHeight(maxContentHeight);
			middleTextContainer.setHeight(maxContentHeight - topHeight - bottomHeight);
		}
		else
		{
			verticalContainerPanel.setHeight(fullHeightContent);
			middleTextContainer.setHeight(contentHeight);
		}

		messageWindowContainer.refreshRect();
	}

	#region IToggleConsumer
	public bool Visible
	{
		get { return transparencyAnimation.Visible; }
		set
		{
			// Skipping unchanged values keeps VisibleProp from raising events when nothing
			// changes, such as a repeated hide.
			if (Visible == value) return;
			
			transparencyAnimation.Visible = value;
			VisibleProp.Value = value;
		}
	}
	
	public iGUIElement GestureBlockerElement
	{
		get { return messageWindowContainer; }
	}
	#endregion
	#region input2
	private List<TriggerData> triggers;

	public void Consume(IReusableData inputData)
	{
		// Runs the Escape trigger, then marks all input consumed so nothing behind the window
		// reacts while IsActive is true.
		Strategy.Consume(inputData, triggers);
		inputData.ConsumeAllData();
	}

	public bool IsActive => Visible;

	public void Fill(Input2Log log)
	{
		log.Add("BrokenPresetMessage");
		TriggerData.Fill(log, triggers, true);
	}
	#endregion
}
