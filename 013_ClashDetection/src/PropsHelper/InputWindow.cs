/*
 * Runs a modal text-input popup. A caller opens it with Show, passing a Connector that identifies
 * the request, plus edit, success and cancel callbacks. Each edit sends the trimmed text to the
 * edit callback, which may call ShowError or HideError to block or allow OK. OK (button or Return)
 * passes the trimmed text to the success callback. Cancel (button, Escape, or
 * Connector.CallCloseWindow) runs the cancel callback. Both hide the window and clear every
 * callback before calling out, and while visible the window swallows all input after running its
 * hotkeys.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

using aux;
using input2;


namespace PropsHelper
{
	public class InputWindow : MonoBehaviour, IToggleConsumer, ClashDetection.IPopupVisible
	{
		/// <summary>
		/// Handle for one Show request; Close compares handles by reference, so a handle from an
		/// earlier request cannot close a later one.
		/// </summary>
		public class Connector
		{
			public string Name { get; private set; }

			public Connector(string name)
			{
				Name = name;
			}

			/// <summary>
			/// Goes through Close, which cancels only if this connector's request is still the one
			/// shown, so the cancel callback runs as if Cancel were pressed.
			/// </summary>
			public void CallCloseWindow()
			{
				if (Singleton<InputWindow>.IsInstantiated())
				{
					Instance.Close(this);
				}
			}
		}

		public Canvas Canvas { get { return canvas; } }
		[SerializeField] private UnityEngine.UI.InputField inputField;
		[SerializeField] private UnityEngine.UI.Button btnOk;
		[SerializeField] private UnityEngine.UI.Button btnCancel;
		[SerializeField] private UnityEngine.UI.Text errorMessage;
		[SerializeField] private UnityEngine.UI.Text mainText;
		[SerializeField] private UnityEngine.UI.Text titleText;
		[SerializeField] private UnityEngine.UI.Text inputFieldName;
		[SerializeField] private GUIGesturesHandler5 gestureHandler;

		[SerializeField] private UnityEngine.Canvas canvas;

		/// <summary>
		/// Single visibility flag: IsActive reads it, VisibleProp_OnChanged mirrors it to
		/// canvas.enabled, and it is exposed through IPopupVisible.
		/// </summary>
		EventedProperty<bool> visibleProp = new EventedProperty<bool>();

		/// <summary>
		/// Set by each Show and nulled by Hide, so a later button press or hotkey cannot reach a
		/// previous caller.
		/// </summary>
		private Action<string> OnEditCallback;
		private Action<string> OnOkBtnClicked;
		private Action OnCancel;
		/// <summary>
		/// Cached by RefreshBtnOkState; Ok_ClickHandler checks it so the Return hotkey obeys the
		/// same rule as the disabled button.
		/// </summary>
		private bool canAccept;

		/// <summary>
		/// Frame countdown set to 2 by Show; each Update lowers it, and the input is focused on the
		/// call that brings it to 0, two Update calls after Show.
		/// </summary>
		private int focusAfterFrame = 0;

		public static InputWindow Instance { get { return Singleton<InputWindow>.Instance; } }
		public event Action OnInteracted;

		public bool IsActive
		{
			get
			{
				return visibleProp.Value;
			}
		}

		IGetEventedProperty<bool> ClashDetection.IPopupVisible.VisibleProp { get { return visibleProp; } }

		void Awake()
		{
			visibleProp.OnChanged += VisibleProp_OnChanged;
			inputField.onValueChanged.AddListener(Text_ValueChanged);
			btnOk.onClick.AddListener(Ok_ClickHandler);
			btnCancel.onClick.AddListener(Cancel_ClickHandler);

			iGUIHelper.RegisterUI5Msg(visibleProp);

			LSingleton<Input2>.Instance.RegisterBlocker(this);
			LSingleton<Panels3D>.Instance.AddGestureBlocker(GetBlocker(), GestureHandlersBuilder.Priority.Blocker, true);

			InitHotkeys();
		}

		void Update()
		{
			if (focusAfterFrame > 0)
			{
				--focusAfterFrame;

				if (focusAfterFrame <= 0)
				{
					FocusInputField();
				}
			}
		}

		private void VisibleProp_OnChanged(bool visible)
		{
			canvas.enabled = visible;
		}

		/// <summary>
		/// The edit callback runs before the refresh, so an error it sets through ShowError already
		/// counts when the OK state is computed.
		/// </summary>
		private void Text_ValueChanged(string newValue)
		{
			newValue = newValue.Trim();

			if (OnEditCallback != null)
				OnEditCallback(newValue);

			RefreshBtnOkState();
		}

		private void RefreshBtnOkState()
		{
			// Example: "   " gives false; "abc" with an error text shown gives false; "abc" with
			// an empty error gives true.
			canAccept = !string.IsNullOrWhiteSpace(inputField.text) && string.IsNullOrEmpty(errorMessage.text);

			btnOk.interactable = canAccept;
		}

		private void RefreshErrorMessageGroup()
		{
			// Hides the whole parent group of the error text, not just the text, when there is no
			// error.
			errorMessage.transform.parent.gameObject.SetActive(!string.IsNullOrEmpty(errorMessage.text));
		}

		/// <summary>
		/// Callbacks are stored before startValue is written to the field, so any value-change
		/// notification from that write reaches the new onEdit. HideError also clears any error
		/// left from the previous request.
		/// </summary>
		public void Show(Connector connector, string Title, string Message, string InputFieldName, Action<string> onEdit, Action<string> onSuccess, Action onCancel = null, string startValue = "")
		{
			currentConnector = connector;

			titleText.text = Title;

			bool hasMessage = !string.IsNullOrEmpty(Message);
			mainText.text = Message;
			mainText.transform.parent.gameObject.SetActive(hasMessage);

			bool hasInputFieldName = !string.IsNullOrEmpty(InputFieldName);
			inputFieldName.text = InputFieldName;
			inputFieldName.gameObject.SetActive(hasInputFieldName);

			OnEditCallback = onEdit;
			OnOkBtnClicked = onSuccess;
			OnCancel = onCancel;

			HideError();

			inputField.text = startValue;

			Show();
		}

		public void Close(Connector connector)
		{
			if (this.currentConnector == connector)
			{
				Cancel_ClickHandler();
			}
		}

		public void ShowError(string err)
		{
			errorMessage.text = err;

			RefreshErrorMessageGroup();

			RefreshBtnOkState();
		}

		public void HideError()
		{
			errorMessage.text = "";

			RefreshErrorMessageGroup();

			RefreshBtnOkState();
		}

		private void Ok_ClickHandler()
		{
			if (canAccept)
			{
				// The callback is copied to a local before Hide nulls the field. It runs after the
				// window is hidden, so it may safely call Show again.
				string text = inputField.text.Trim();

				var a = OnOkBtnClicked;

				Hide();

				if (a != null)
					a(text);
			}
		}

		/// <summary>
		/// Also reached through Close and Escape; when nothing is shown, OnCancel is already null
		/// and only Hide runs.
		/// </summary>
		private void Cancel_ClickHandler()
		{
			var a = OnCancel;

			Hide();

			if (a != null)
				a();
		}

		void Show()
		{
			// Visibility is set before OnInteracted fires, so listeners see IsActive as true.
			HelperV5.HackRefreshCanvasPixelPerfect(gameObject);

			visibleProp.Value = true;

			if (OnInteracted != null)
				OnInteracted();

			focusAfterFrame = 2;
		}

		private void FocusInputField()
		{
			inputField.Select();
			inputField.ActivateInputField();
		}

		private void Hide()
		{
			// Deselects first so the field stops holding keyboard focus once the canvas is
			// disabled.
			if (inputField.isFocused)
			{
				inputField.OnDeselect(new UnityEngine.EventSystems.BaseEventData(UnityEngine.EventSystems.EventSystem.current));
			}

			currentConnector = null;
			visibleProp.Value = false;

			OnEditCallback = null;
			OnOkBtnClicked = null;
			OnCancel = null;
		}

		public void SetInputText(string str)
		{
			// Refreshes explicitly so the OK state matches the new text at once.
			inputField.text = str;
			RefreshBtnOkState();
		}

		List<TriggerData> triggerData;

		private Connector currentConnector;

		void InitHotkeys()
		{
			triggerData = new List<TriggerData>();

			// Return and Escape reuse the button handlers, so canAccept and callback clearing
			// apply the same way.
			triggerData.Add(new TriggerData("On Enter", Ok_ClickHandler, new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)));
			triggerData.Add(new TriggerData("On Escape", Cancel_ClickHandler, new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)));
		}

		public void Consume(IReusableData inputData)
		{
			// While visible, hotkeys are matched and then all remaining input is consumed so
			// nothing behind the popup receives it; when hidden, input passes through untouched.
			if (IsActive)
			{
				Strategy.Consume(inputData, triggerData);

				inputData.ConsumeAllData();
			}
		}

		public void Fill(Input2Log log)
		{
		}

		public IGestureHandler GetBlocker()
		{
			// The serialized handler that Awake registers with Panels3D as a gesture blocker.
			return gestureHandler;
		}
	}
}
