/*
 * Right-side panel for the current marker that switches between an info view and a chat view in
 * one container. Refresh stores the marker, picks and refreshes the view, sets button
 * interactivity from the marker's allowed operations and shows the panel; a null marker closes it
 * instead. Chat visibility combines the panel's visibility with a local chat flag, and the headers
 * hide while the info view is in edit mode. Chat events are re-raised outward, with the current
 * marker added where needed. The move, edit-markup, copy and delete buttons act on the current
 * marker.
 */
using System;
using System.Collections.Generic;
using aux;
using input2;
using input2.tools;
using ui;
using ui.common;
using UnityEngine;
using vim;

public class StampModeRightPanel : MonoBehaviour, IToggleConsumer
{
	/// <summary>
	/// HandleVisibleChanged enables or disables the container from this value. Together with
	/// chatVisibleLocal, it also decides chat visibility.
	/// </summary>
	public EventedProperty<bool> IsVisible = new EventedProperty<bool>();

	[SerializeField] private iGUI.iGUIElement container;
	[SerializeField] private iGUI.iGUIElement containerHeader1;
	[SerializeField] private iGUI.iGUIElement containerHeader2;
	[SerializeField] private Element deleteBtn;
	[SerializeField] private Element copyBtn;
	[SerializeField] private Element moveBtn;
	[SerializeField] private Element editMarkupBtn;
	[SerializeField] private ComplexToggle toggleInfoChat;
	[SerializeField] private info.IGUIInfoStamp infoPanel;
	[SerializeField] private iGUI.iGUIElement markerInfoContainer;
	[SerializeField] private iGUI.iGUIElement markerChatContainer;
	[SerializeField] private GUIMarkerChat chatPanel;

	private MarkerComponent issue;
	private iMarkerPanel currentPanel;

	public event Action<MarkerAttach> OnAttachClicked;
	public event Action<GUIMarkerChat.CdeAttachClick> OnCdeAttachClicked;
	public event Action<GUIMarkerChat.PastedTextureData, ChatMessageController.Data> OnTexturePastedInChat;
	public event Action<GUIMarkerChat.PastedTextureData, ChatMessageController.Data> OnEditTextureInChat;
	public event Action<MarkerComponent, vim.Marker.MarkupsComment> OnMarkupsImageCommentClicked;
	private event Action<MarkerComponent> OnMove;
	private event Action<MarkerComponent> OnEditMarkup;

	private EventedProperty<bool> chatVisibleLocal = new EventedProperty<bool>();
	/// <summary>
	/// Index 0 is set while the info view is current. Index 1 is set while the info panel reports
	/// its edit GUI shown. OnChanged hides both headers when it reports true.
	/// </summary>
	private FlagsAllTrue IsInfoAndEditing = new FlagsAllTrue(2);

	private AllTrueProps chatTotalVisibleFlags;
	private ConsumersQueueAll queue;
	private Markers2 _markers2;

	public iGUI.iGUIElement GestureBlockerElement => container;
	public bool Visible => IsVisible.Value;

	private void Awake()
	{
		toggleInfoChat.clickCallback += ToggleInfoChat_clickCallback;
		IsVisible.OnChanged += HandleVisibleChanged;

		// Chat counts as visible only when both the panel and the chat view are visible. This
		// combined property is handed to the chat panel.
		chatTotalVisibleFlags = new AllTrueProps(new List<IGetEventedProperty<bool>>
		{
			IsVisible, chatVisibleLocal
		});
		chatPanel.Init(chatTotalVisibleFlags);
		chatPanel.OnCommentClicked += ChatPanel_OnCommentClicked;
		chatPanel.OnMarkupsImageCommentClicked += ChatPanel_OnMarkupsImageCommentClicked;
		chatPanel.OnTexturePasted += ChatPanel_OnTexturePasted;
		chatPanel.OnTextureEdit += ChatPanel_OnTextureEdit;
		chatPanel.OnAttachClicked += ChatPanel_OnAttachImageClicked;
		chatPanel.OnCdeAttachClicked += ChatPanel_OnCdeAttachClicked;
		// markers2 looks up the instance on first read and caches it.
		markers2.OnCurrentMarkerCommentsAdded += HandleCurrentMarkerCommentsAdded;

		infoPanel.OnTogglingSingleEditGUI += InfoPanel_OnTogglingSingleEditGUI;
		infoPanel.OnTakePhoto += InfoPanel_OnTakePhoto;
		IsInfoAndEditing.OnChanged += IsInfoAndEditing_OnStateChanged;
		deleteBtn.clickCallback += DeleteCurrentIssue;
		copyBtn.clickCallback += CopyCurrentIssue;
		moveBtn.clickCallback += MoveBtn_clickCallback;
		editMarkupBtn.clickCallback += EditMarkup_clickCallback;
		// Changes to the integration state refresh the info view only when it is the current view.
		GlobalObservers.isProcoreRFIIntegrationActive.OnChanged += (bool isActive) => RefreshInfoPanelIfVisible();
		GlobalObservers.canOperateWithIntegrations.OnChanged += (bool canOperate) => RefreshInfoPanelIfVisible();

		// Both buttons start disabled, because no move or edit-markup handler is set yet.
		RefreshMoveButtonVisiblity();
		RefreshEditMarkupButtonVisiblity();

		InitHotkeys();
	}

	public void SetChatType(Markers2.eGoBackToChatModes chatType)
	{
		chatPanel.SetChatType(chatType);
	}

	bool IToggleConsumer.IsActive => Visible;

	private void InitHotkeys()
	{
		// Hotkey input is routed to a queue that holds only the info panel.
		queue = new ConsumersQueueAll("stamps panel", true);
		queue.Register(infoPanel);
	}

	void IConsumer.Consume(IReusableData inputData) => queue.Consume(inputData);
	void IConsumer.Fill(Input2Log log) => queue.Fill(log);

	public void SetHandlerForMove(Action<MarkerComponent> handler)
	{
		// Assigning the handler replaces any previous one instead of adding to it. A null handler
		// disables the button.
		OnMove = handler;
		RefreshMoveButtonVisiblity();
	}

	private void RefreshMoveButtonVisiblity() =>
		moveBtn.setEnabled(OnMove != null);

	public void SetHandlerForEditMarkup(Action<MarkerComponent> handler)
	{
		OnEditMarkup = handler;
		RefreshEditMarkupButtonVisiblity();
	}

	private void RefreshEditMarkupButtonVisiblity() =>
		editMarkupBtn.setEnabled(OnEditMarkup != null);

	private bool IsInfoMode => currentPanel == infoPanel;

	public void SetChatFocusAttach(IAttachId attach) => chatPanel.attachIdToSelect = attach;

	public void FillInputData(ChatMessageController.Data inputData) => chatPanel.FillInputData(inputData);

	private void HandleVisibleChanged(bool visib)
	{
		this.container.enabled = visib;
	}

	public void RefreshCurrentPanel(MarkerComponent issue)
	{
		// Keeps whichever view is current and refreshes it with the given marker.
		Refresh(issue, IsInfoMode);
	}

	public void ChangeCurrentPanelToChat()
	{
		ChangeCurrentPanel(false);
	}

	public void ChangeCurrentPanelToInfo()
	{
		ChangeCurrentPanel(true);
	}

	private void HandleCurrentMarkerCommentsAdded(MarkerComponent marker, List<vim.Marker.Comment> comments)
	{
		this.chatPanel.HandleCurrentMarkerCommentsAdded(marker, comments);
	}

	private void RefreshInfoPanelIfVisible()
	{
		if (IsInfoMode) {
			RefreshCurrentPanel(issue);
		}
	}

	private void ChangeCurrentPanel(bool info)
	{
		// Refreshes only when the view actually changed. Asking for the view that is already
		// current does nothing.
		if (SetCurrentPanel(GetPanel(info)) && issue != null) {
			currentPanel.Refresh(issue);
		}
	}

	private void Refresh(MarkerComponent issue, bool infoMode)
	{
		this.issue = issue;
		SetCurrentPanel(GetPanel(infoMode));
		if (issue != null) {

			currentPanel?.Refresh(issue);
			// Move and edit-markup both depend on the ChangePin operation, and delete depends on
			// DeleteMarker. These lines set Interactable, while the handler setters separately
			// decide whether the buttons are enabled.
			moveBtn.Interactable = editMarkupBtn.Interactable =
				MarkersHelper.IsEnabled(vim.Marker.OP.ChangePin, issue.data);
			deleteBtn.Interactable =
				MarkersHelper.IsEnabled(vim.Marker.OP.DeleteMarker, issue.data);

			IsVisible.Value = true;
		} else {
			// A null marker hides the panel and clears the current view.
			Close();
		}
	}
	public void Close()
	{
		this.issue = null;
		IsVisible.Value = false;
		// The current view stays selected and only its content is cleared, so RefreshCurrentPanel
		// later reopens the same view.
		this.currentPanel?.Clear();
	}

	private iMarkerPanel GetPanel(bool info)
	{
		if (info) {
			return infoPanel;
		} else {
			return chatPanel;
		}
	}


	private void ToggleInfoChat_clickCallback(ComplexToggle toggle)
	{
		// Flips to the other view, and the current marker is refreshed in it.
		ChangeCurrentPanel(!IsInfoMode);
	}

	private bool SetCurrentPanel(iMarkerPanel panel)
	{
		// Only a real switch clears the old panel and updates the containers, the toggle and the
		// flags.
		if (panel != currentPanel) {

			if (currentPanel != null) {
				currentPanel.Clear();
			}

			currentPanel = panel;

			// currentPanel must be assigned before these lines, because IsInfoMode compares
			// against it.
			this.markerInfoContainer.enabled = IsInfoMode;
			this.markerChatContainer.enabled = !IsInfoMode;
			toggleInfoChat.SetState(IsInfoMode);
			chatVisibleLocal.Value = !IsInfoMode;
			IsInfoAndEditing.Set(0, IsInfoMode);
			// Recomputes the container layout after the sub-containers are enabled or disabled.
			this.container.refreshRect();

			return true;
		}

		return false;
	}

	private void InfoPanel_OnTakePhoto()
	{
		Statistics.AddStat(StatActionType.attachment_take_photo);
		// Switches to chat first, so the chat panel is current when the photo is taken.
		ChangeCurrentPanelToChat();
		chatPanel.TakePhoto(true);
	}

	private void InfoPanel_OnTogglingSingleEditGUI(bool editVisible)
	{
		IsInfoAndEditing.Set(1, editVisible);
	}

	private void IsInfoAndEditing_OnStateChanged(bool infoAndEditiong)
	{
		containerHeader1.setEnabled(!infoAndEditiong);
		containerHeader2.setEnabled(!infoAndEditiong);
	}

	/// <summary>
	/// Selects the comment in history together with the marker that is current at click time.
	/// </summary>
	private void ChatPanel_OnCommentClicked(vim.Marker.Comment cmnt) =>
		LSingleton<IssueInHistory>.Instance.SelectComment(issue, cmnt);

	private void ChatPanel_OnMarkupsImageCommentClicked(vim.Marker.MarkupsComment cmnt) =>
		OnMarkupsImageCommentClicked?.Invoke(issue, cmnt);

	private void ChatPanel_OnTexturePasted(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData) =>
		OnTexturePastedInChat?.Invoke(data, inputData);

	private void ChatPanel_OnTextureEdit(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData) =>
		OnEditTextureInChat?.Invoke(data, inputData);

	private void ChatPanel_OnAttachImageClicked(MarkerAttach data) => OnAttachClicked?.Invoke(data);

	private void ChatPanel_OnCdeAttachClicked(GUIMarkerChat.CdeAttachClick data) => OnCdeAttachClicked?.Invoke(data);

	private void CopyCurrentIssue()
	{
		if (issue != null) {
			// Adds the marker's selectedData to the shared copied-stamps store.
			LSingleton<CopiedStamps>.Instance.AddStamp(issue.selectedData);
		}
	}

	private void DeleteCurrentIssue()
	{
		if (issue != null) {
			// The closure keeps the marker that was current when deletion was requested.
			var target = issue;
			Action<bool> onOk = ok => {
				if (ok) {
					Singleton<Markers2>.Instance.DeleteMarkers(new List<MarkerComponent> { target });
				}
			};
			// The confirmation caption is the delete text formatted with a count of 1.
			var capt = string.Format(UserText.DeleteIssues, 1);
			// The marker is deleted only if the confirmation callback receives true.
			MessageBoxPopup.Instance.ShowConfirmation(
				capt,
				onOk
			);
		}
	}

	private void MoveBtn_clickCallback()
	{
		if (issue != null && OnMove != null) {
			OnMove(issue);
		}
	}

	private void EditMarkup_clickCallback()
	{
		if (issue != null && OnEditMarkup != null) {
			OnEditMarkup(issue);
		}
	}

	/// <summary>
	/// Resolved on first read and cached. In this class only Awake reads it.
	/// </summary>
	private Markers2 markers2 {
		get {
			if (_markers2 == null) {
				_markers2 = Markers2.Instance;
			}
			return _markers2;
		}
	}
}
