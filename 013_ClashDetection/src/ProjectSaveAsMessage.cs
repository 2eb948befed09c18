/*
 * Runs a modal dialog that asks for a new project title. Show stores the finish and cancel
 * callbacks, fills in the title and opens the dialog. Confirm passes the text field's value to
 * onFinish, and cancel calls onCancel; both then close it. Title changes set dirty flags that
 * Update, while the dialog is visible, handles once per frame: Refresh writes the title into the
 * field, and RepositionContent resizes the field, the scroll area and the message box. Return and
 * Escape trigger confirm and cancel, and every input reaching the consumer is consumed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using input2;
using iGUI;
using UnityEngine;
using ui;
using ui.common;
using ui.text;
using aux;
using Debug = UnityEngine.Debug;

public class ProjectSaveAsMessage : MonoBehaviour, IToggleConsumer
{
	[SerializeField] public iGUIElement container;
	[SerializeField] private iGUIElement messageContainer;
	[SerializeField] private iGUIElement message;
	[SerializeField] private iGUIElement iosLayoutContainer;
	[SerializeField] private ui.common.Element blocker;
	[SerializeField] private ui.common.Element confirm;
	[SerializeField] private ui.common.Element cancel;
	[SerializeField] private iGUIScrollView scroll;
	[SerializeField] private MultilineField textField;

	/// <summary>
	/// A single GUIContent is reused to measure the text height whenever the title changes.
	/// </summary>
	private GUIContent _content = new GUIContent();

	private Action<string> onFinish;
	private Action onCancel;

	private float lastTextHeight;
	private string _newProjectTitle;

	private string NewProjectTitle
	{
		get => _newProjectTitle;
		set
		{
			if (_newProjectTitle == value)
			{
				return;
			}

			_newProjectTitle = value;
			FireRefreshRequest();
			
			_content.text = _newProjectTitle;
			// The text is measured at the field's current width, and a reposition is requested
			// only when the height changes, such as when a line wraps.
			float newHeight = textField.Style.CalcHeight(_content, textField.getAbsoluteRectNonScaled().width);
			if (lastTextHeight != newHeight)
			{
				lastTextHeight = newHeight;
				FireRepositionRequest();
			}
		}
	}

	#region Refresh

	private bool doesNeedRefreshUI = true;
	private bool doesNeedRepositionContent = true;

	private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();

	#endregion

	#region IToggleConsumer

	bool IToggleConsumer.IsActive => IsVisible;

	#endregion

	#region Hotkeys

	private List<TriggerData> triggers;

	void IConsumer.Consume(IReusableData inputData)
	{
		Strategy.Consume(inputData, triggers);
		// After the hotkeys are checked, all input data is consumed, so nothing passes through the
		// dialog while it takes input.
		inputData.ConsumeAllData();
	}

	void IConsumer.Fill(Input2Log log)
	{
		log.Add($"Save Project As");
		TriggerData.Fill(log, triggers, true);
	}

	private void InitHotkeys()
	{
		triggers = new List<TriggerData>();
		triggers.Add(TriggerData.Generate(confirm, new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)));
		triggers.Add(TriggerData.Generate(cancel, new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)));
	}

	#endregion

	public bool IsVisible
	{
		get => container.enabled;
		private set
		{
			if (container.enabled == value)
			{
				return;
			}

			container.enabled = value;
			
			if (container.enabled)
			{
				// Opening the dialog focuses the text field and queues a refresh of its content.
				textField.focus();
				FireRefreshRequest();
			}

			VisibleProp.Value = value;
		}
	}

	void Awake()
	{
		InitHotkeys();
		
		blocker.clickCallback += () => { };
		confirm.clickCallback += confirm_clickCallback;
		cancel.clickCallback += cancel_clickCallback;
		textField.valueChangeCallback += OnMessageTextChanged;

		iGUIHelper.RegisterIGUIMsg(VisibleProp, true, this);
	}

	void Start()
	{
	}

	#region Public

	public void Show(string str, Action<string> onFinish, Action onCancel)
	{
		this.onFinish = onFinish;
		this.onCancel = onCancel;
		
		// The title is set before the dialog becomes visible, so the first Update has a refresh
		// pending.
		NewProjectTitle = str;
		
		IsVisible = true;
	}

	public void ForceClose()
	{
		// The callbacks are dropped first, so a forced close calls neither of them.
		onFinish = null;
		onCancel = null;

		IsVisible = false;
	}

	private void cancel_clickCallback()
	{
		onCancel?.Invoke();
		IsVisible = false;
	}

	private void confirm_clickCallback()
	{
		// The value reported is the field's current value, not NewProjectTitle.
		onFinish?.Invoke(textField.Value);
		IsVisible = false;
	}

	private void OnMessageTextChanged(TextControl text)
	{
		// Do not call setText to avoid recursion
		NewProjectTitle = text.Title;
	}

	#endregion

	void Update()
	{
		if ( ! IsVisible)
		{
			return;
		}
		
		if (doesNeedRefreshUI)
		{
			Refresh();
			doesNeedRefreshUI = false;
		}

		if (doesNeedRepositionContent)
		{
			RepositionContent();
			doesNeedRepositionContent = false;
		}
	}

	public void FireRefreshRequest()
	{
		doesNeedRefreshUI = true;
	}

	private void Refresh()
	{
		textField.Title = NewProjectTitle;
	}
	
	public void FireRepositionRequest()
	{
		doesNeedRepositionContent = true;
	}

	void RepositionContent()
	{
		// Lays out the content top-down. For example, text measured at 40 gives a field 58 high
		// once the 18 of margins is added. The scroll area grows to 58, and the scroll position
		// shifts by the growth, so 40 to 58 moves it by 18. The message becomes 48 + 58 + 48 =
		// 154, capped at the container's height.
		float cumHeight = 0;

		float currOffset = 0;
		textField.setY(currOffset);
		currOffset += 0; // zero margin top
		cumHeight += currOffset;
		
		GUIContent content = new GUIContent(textField.Value);
		float textHeight = textField.Style.CalcHeight(content, textField.getAbsoluteRectNonScaled().width);
		textHeight += 18; // textfield margins
		textField.setHeight(textHeight);
		cumHeight += textHeight;

		float wasHeight = scroll.areaHeight;
		scroll.areaHeight = cumHeight;
		float diff = cumHeight - wasHeight;
		scroll.setVerticalScrollPosition(scroll.scrollPosition.y + diff);

		int messageTopOffset = 128; // default margin
		Rect iosLayoutContainerRect = iosLayoutContainer.getAbsoluteRectNonScaled();
		// When the layout container sits above -30, the bottom margin is 128; otherwise it is the
		// keyboard height reported by iOSLayoutCorrector.
		int messageBottomOffset = iosLayoutContainerRect.y > -30 ? 128  // adjustment for open half-size texteditor
			: Singleton<iOSLayoutCorrector>.Instance.TouchScreenKeyboardHeight;

		messageContainer.setMargin(new RectOffset(0, 0, messageTopOffset, messageBottomOffset));

		float maxMessageHeight = messageContainer.getAbsoluteRectNonScaled().height;
		float messageHeight = Mathf.Min(48 // toolbar
		                                + cumHeight // scroll
		                                + 48 // margin
			, maxMessageHeight);
		message.setHeight(messageHeight);
		
		messageContainer.container.refreshRect();
	}
	
	/// <summary>
	/// Checks once a second whether the layout container's y has changed while the dialog is
	/// visible, and requests a reposition when it has.
	/// </summary>
	IEnumerator CheckIfKeyboardIsOut()
	{
		Rect iosLayoutContainerRect = iosLayoutContainer.getAbsoluteRectNonScaled();
		float lastContainerY = iosLayoutContainerRect.y;
		
		while (true)
		{
			if (IsVisible)
			{
				iosLayoutContainerRect = iosLayoutContainer.getAbsoluteRectNonScaled();
				if ( ! Mathf.Approximately(lastContainerY, iosLayoutContainerRect.y))
				{
					lastContainerY = iosLayoutContainerRect.y;
					FireRepositionRequest();
				}
			}

			yield return new WaitForSeconds(1.0f);
		}
	}

}
