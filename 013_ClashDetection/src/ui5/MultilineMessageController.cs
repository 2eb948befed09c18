/*
 * Collects a list of messages rather than a single one: the Information, Warning and Error setters
 * append entries. One entry is drawn through the base single-line text group, and two or more
 * switch to a scrolling group of pooled MultilineMessageView instances, one per non-empty entry.
 * Refresh reuses existing views in order, recycles any that are left over and spawns new ones for
 * the rest. After an append the list is kept scrolled to the bottom until the user scrolls.
 */
using System;
using System.Collections.Generic;
using static UIHelper;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ui5
{
	public sealed class MultilineMessageController : ui5.MessageController
	{
		[NonSerialized]
		private UnityEngine.UI.ScrollRect scrollRect;
		[NonSerialized]
		private List<MessageController.MessageData> _messages = new List<MessageController.MessageData>
		{
			default(MessageController.MessageData)
		};
		[NonSerialized]
		private List<MultilineMessageView> messagesViews = new List<MultilineMessageView>();
		[UnityEngine.SerializeField]
		private UnityEngine.RectTransform content;
		[UnityEngine.SerializeField]
		private MultilineMessageView messageViewPrefab;
		[UnityEngine.SerializeField]
		private UnityEngine.GameObject singleMessageGroup;
		[UnityEngine.SerializeField]
		private UnityEngine.GameObject multiMessagesGroup;
		public override string Message
		{
			get
			{
				return this._messages[0].text;
			}
			protected set
			{
				// Assigning Message drops every collected entry and leaves only the new text,
				// unless that text is already the only entry.
				if (this._messages.Count == 1 && this._messages[0].text == value)
				{
					return;
				}
				this._messages.Clear();
				this.AddMessage(value);
			}
		}
		public void AddMessage(string value)
		{
			this.AddMessage(new MessageController.MessageData
			{
				text = value
			});
		}
		public void AddMessage(MessageController.MessageData value)
		{
			// Example: a list holding only an empty placeholder becomes [A] after adding A; adding
			// B then gives [A, B].
			if (this._messages.Count == 1 && string.IsNullOrEmpty(this._messages[0].text))
			{
				this._messages[0] = value;
			}
			else
			{
				this._messages.Add(value);
			}
			// Set only once there are two or more entries, because only the multi-message group
			// scrolls.
			this.IsScrolledToBottom = (this._messages.Count > 1);
			this.RefreshVisibility();
			this.FireOnModelWasChanged();
		}
		protected override void RefreshVisibility()
		{
			if (!this.hideWhenMessageIsEmpty)
			{
				return;
			}
			// Two or more entries keep the view shown even if the first entry is empty.
			bool isShown = this._messages.Count > 1 || !string.IsNullOrEmpty(this.Message);
			base.gameObject.SetActive(isShown);
		}
		public bool IsScrolledToBottom
		{
			get;
			private set;
		}
		public override void ViewWillAppear()
		{
			base.ViewWillAppear();
			// Pre-creates five pooled views per appearance so the first spawns need not
			// instantiate.
			ObjectPoolExtensions.CreatePool<MultilineMessageView>(this.messageViewPrefab, 5);
		}
		public override void ViewDidDisappear()
		{
			base.ViewDidDisappear();
			this.Release();
		}
		public override void Refresh()
		{
			if (base.IsVisible)
			{
				bool isSingle = this._messages.Count == 1;
				this.singleMessageGroup.SetActive(isSingle);
				this.multiMessagesGroup.SetActive(!isSingle);
				if (isSingle)
				{
					base.Refresh();
				}
				else
				{
					// i walks the messages and v walks the existing views. Example: for [A, "", B]
					// with one view, view 0 shows A, no views are left over, and the loop at the
					// end skips the empty entry and spawns one view for B.
					int i = 0;
					int v;
					for (v = 0; v < this.messagesViews.Count; v++)
					{
						// Entries with empty text get no view, so the view index is kept apart
						// from the message index.
						while (i < this._messages.Count && string.IsNullOrEmpty(this._messages[i].text))
						{
							i++;
						}
						if (this._messages.Count == i)
						{
							break;
						}
						MessageController.MessageData messageData = this._messages[i];
						this.messagesViews[v].Refresh(messageData.text, i, messageData.links);
						i++;
					}
					int j;
					// Views past the last filled one are returned to the pool and then removed
					// from the list.
					for (j = v; j < this.messagesViews.Count; j++)
					{
						this.Recycle(this.messagesViews[j]);
					}
					int extraViews = this.messagesViews.Count - v;
					if (extraViews > 0)
					{
						this.messagesViews.RemoveRange(v, extraViews);
					}
					while (i < this._messages.Count)
					{
						MessageController.MessageData messageData2 = this._messages[i];
						if (!string.IsNullOrEmpty(messageData2.text))
						{
							// The original message index i is passed on, so a view knows its
							// entry's position even when empty entries were skipped.
							this.Spawn().Refresh(messageData2.text, i, messageData2.links);
						}
						i++;
					}
					if (this.IsScrolledToBottom && this.scrollRect != null)
					{
						UIHelper.SetBottomOffset(this.scrollRect, 0f);
					}
				}
			}
			else
			{
				// An invisible controller keeps no spawned views at all.
				this.Release();
			}
		}
		private MultilineMessageView Spawn()
		{
			MultilineMessageView multilineMessageView = this.messageViewPrefab.Spawn(this.content);
			int count = this.messagesViews.Count;
			// The name takes the list count before the add, so it shows three-digit order numbers
			// such as "message 000".
			multilineMessageView.name = string.Format("message {0:000}", count);
			this.messagesViews.Add(multilineMessageView);
			return multilineMessageView;
		}
		private void Recycle(MultilineMessageView instance)
		{
			instance.Recycle(true);
		}
		private void Release()
		{
			foreach (MultilineMessageView current in this.messagesViews)
			{
				this.Recycle(current);
			}
			this.messagesViews.Clear();
		}
		protected override void Awake()
		{
			base.Awake();
		}
		protected override void Start()
		{
			base.Start();
			// Found in Start, so before Start runs no scrolling to the bottom happens.
			this.scrollRect = base.GetComponentInChildren<UnityEngine.UI.ScrollRect>();
			if (this.scrollRect != null)
			{
				this.scrollRect.onValueChanged.AddListener(delegate(Vector2 pos)
				{
					// Any change of scroll position stops the automatic scroll to the bottom until
					// the next AddMessage sets it again.
					this.IsScrolledToBottom = false;
				});
			}
		}
		public override string Information
		{
			get
			{
				return this.Message;
			}
			set
			{
				this.AddMessage(value);
			}
		}
		public override string Warning
		{
			get
			{
				return this.Message;
			}
			set
			{
				this.AddMessage(MessageController.ColoriseWithYellow(value));
			}
		}
		public override string Error
		{
			get
			{
				return this.Message;
			}
			set
			{
				this.AddMessage(MessageController.ColoriseWithYellow(value));
			}
		}
	}
}
