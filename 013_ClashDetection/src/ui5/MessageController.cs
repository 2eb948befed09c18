/*
 * Shows one status message in a text element and can hide its GameObject while the message is
 * empty. Changing Message or Hyperlink refreshes visibility and raises OnModelWasChanged, which
 * Start connects to Refresh so the text is redrawn. Information, Warning and Error are setters
 * over Message that add rich-text color tags. Between ViewWillAppear and ViewDidDisappear the
 * controller listens to the static Trace events and turns them into messages. Subclasses can
 * override the storage and visibility rules.
 */
using @async;
using aux;
using System;
using System.Collections.Generic;
using static UIHelper;
using UnityEngine;

namespace ui5
{
	public class MessageController : MonoBehaviour
	{
		[UnityEngine.SerializeField]
		protected bool hideWhenMessageIsEmpty = true;
		/// <summary>
		/// Default struct, so text and links both start as null.
		/// </summary>
		private MessageController.MessageData _message = default(MessageController.MessageData);
		[UnityEngine.SerializeField]
		private ZText textElement;
		[NonSerialized]
		private UnityEngine.UI.ScrollRect scrollRect;
		[NonSerialized]
		private RectTransform rectTransform;
		public event Action OnModelWasChanged;
		protected void FireOnModelWasChanged()
		{
			Action onModelWasChanged = this.OnModelWasChanged;
			if (onModelWasChanged != null)
			{
				onModelWasChanged();
			}
		}
		public virtual string Message
		{
			get
			{
				return this._message.text;
			}
			protected set
			{
				// Equal text returns early, so no visibility change and no event happen for a
				// repeated message.
				if (this._message.text == value)
				{
					return;
				}
				this._message.text = value;
				this.RefreshVisibility();
				this.FireOnModelWasChanged();
			}
		}
		public virtual IList<UIHelper.Link> Hyperlink
		{
			get
			{
				return this._message.links;
			}
			set
			{
				// Compared by reference, so a different list with the same links still counts as a
				// change.
				if (this._message.links == value)
				{
					return;
				}
				this._message.links = value;
				this.RefreshVisibility();
				this.FireOnModelWasChanged();
			}
		}
		protected virtual void RefreshVisibility()
		{
			if (this.hideWhenMessageIsEmpty)
			{
				// With the flag set, null or empty text deactivates the whole GameObject; with it
				// cleared, visibility is left to the scene.
				base.gameObject.SetActive(!string.IsNullOrEmpty(this.Message));
			}
		}
		public virtual void ClearView()
		{
			this.Message = string.Empty;
		}
		public bool IsVisible
		{
			get
			{
				return UIHelper.IsVisible(this.rectTransform);
			}
		}
		public virtual void ViewWillAppear()
		{
			this.Subscribe();
		}
		public virtual void ViewDidDisappear()
		{
			this.Unsubscribe();
		}
		/// <summary>
		/// Text is copied to the element only while the rect is visible; a hidden view keeps stale
		/// text until a later refresh.
		/// </summary>
		public virtual void Refresh()
		{
			if (!this.IsVisible)
			{
				return;
			}
			this.textElement.text = this.Message;
		}
		protected virtual void Awake()
		{
			// Cached in Awake because IsVisible reads it; IsVisible needs Awake to have run first.
			this.rectTransform = (base.transform as RectTransform);
		}
		protected virtual void Start()
		{
			// Connects model changes to redraws; RefreshVisibility then applies the empty-message
			// rule to the initial state.
			this.OnModelWasChanged += new Action(this.Refresh);
			this.RefreshVisibility();
		}
		/// <summary>
		/// Wraps text in a Unity rich-text color tag whose hex value is RGBA; the text itself is
		/// not escaped.
		/// </summary>
		public static string ColoriseWithWhite(string value)
		{
			return string.Format("<color=#FFFFFFFF>{0}</color>", value);
		}
		public static string ColoriseWithGreen(string value)
		{
			return string.Format("<color=#83D2EFFF>{0}</color>", value);
		}
		public static string ColoriseWithYellow(string value)
		{
			return string.Format("<color=#FAD23AFF>{0}</color>", value);
		}
		public static string ColoriseWithRed(string value)
		{
			return string.Format("<color=#FF4330FF>{0}</color>", value);
		}
		public virtual string Information
		{
			get
			{
				return this.Message;
			}
			set
			{
				this.Message = value;
			}
		}
		public virtual string Warning
		{
			get
			{
				return this.Message;
			}
			set
			{
				this.Message = MessageController.ColoriseWithYellow(value);
			}
		}
		public virtual string Error
		{
			get
			{
				return this.Message;
			}
			set
			{
				this.Message = MessageController.ColoriseWithYellow(value);
			}
		}
		/// <summary>
		/// Trace events are static, so they keep this component reachable until Unsubscribe runs;
		/// ViewWillAppear and ViewDidDisappear must stay paired.
		/// </summary>
		protected virtual void Subscribe()
		{
			Trace.InformationReceiver += new Action<string, string>(this.InformationHandler);
			Trace.WarningReceiver += new Action<string, string>(this.WarningHandler);
			Trace.ErrorReceiver += new Action<string, string>(this.ErrorHandler);
			Trace.ClearReceiver += new Action(this.ClearView);
			Trace.DecisionReceiver += new Action<UserDecisionEnum>(this.ReceiveDecision);
		}
		protected virtual void Unsubscribe()
		{
			// Removal with new delegates works because delegates compare equal by target and
			// method.
			Trace.InformationReceiver -= new Action<string, string>(this.InformationHandler);
			Trace.WarningReceiver -= new Action<string, string>(this.WarningHandler);
			Trace.ErrorReceiver -= new Action<string, string>(this.ErrorHandler);
			Trace.ClearReceiver -= new Action(this.ClearView);
			Trace.DecisionReceiver -= new Action<UserDecisionEnum>(this.ReceiveDecision);
		}
		protected virtual void InformationHandler(string text, string title)
		{
			this.Information = text;
		}
		protected virtual void WarningHandler(string text, string title)
		{
			this.Warning = text;
		}
		protected virtual void ErrorHandler(string text, string title)
		{
			// The localized warning label is shown in red before the text, and the result then
			// goes through the Error setter.
			this.Error = string.Format("{0} {1}", MessageController.ColoriseWithRed(UserText.Warning), text);
		}
		/// <summary>
		/// Decisions are only logged as unsupported; subclasses may override this.
		/// </summary>
		protected virtual void ReceiveDecision(UserDecisionEnum decision)
		{
			Debug.LogError("receive decision is not supported");
		}
		public struct MessageData
		{
			public string text;
			public IList<UIHelper.Link> links;
		}
	}
}
