/*
 * Displays the comment chat of one bound marker and manages its input box. Comments are converted
 * into message objects and filtered. Consecutive attachments with the same date and reporter are
 * grouped into a single attachments block. UI elements are instantiated lazily, newest first and
 * then further back as the user scrolls up. Refresh binds a marker and Clear unbinds it, stashing
 * any draft text. Init must run before Start, because Start launches two polling coroutines that
 * read IsVisibleOnSceen: one marks comments read at the bottom of the scroll, the other creates
 * older messages and scrolls to a pending attachment.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using aux;
using cde;
using embedded_viewer;
using input2;
using UnityEngine;
using vim;
using iGUI;
using ralveto;
using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;

public class GUIMarkerChat : MonoBehaviour, iMarkerPanel, IChatItemsClickHandler, IToggleConsumer, IConsumer
{
	/// <summary>
	/// Templates instantiated for chat elements. Plain text comments and diff comments both use
	/// textPrefab.
	/// </summary>
	[Serializable] public struct Prefabs
	{
		[SerializeField] public MarkerAttachmentsElement attachmentPrefab;
		[SerializeField] public MarkerChatTextElement textPrefab;
		[SerializeField] public MarkerChatMarkupElement markupPrefab;
	};

	[SerializeField] iGUIElement container;
	[SerializeField] iGUIElement chatContainer;
	[SerializeField] GUIMarkerChatFilters filters;
	[SerializeField] iGUIScrollView scrollView;
	[SerializeField] iGUIElement chatElemsContainer;
	[SerializeField] ChatMessageController messageController;
	[SerializeField] ui.common.Element blockArea;
	[SerializeField] iGUIElement showMoreMessagesButtonContainer;
	[SerializeField] Prefabs prefabs;

	MarkerComponent markerComponent;
	/// <summary>
	/// Each event receives the pasted or edited texture along with a snapshot of the input box,
	/// which has already been cleared. When nobody subscribes or no marker is bound, the texture is
	/// destroyed instead.
	/// </summary>
	public event Action<PastedTextureData, ChatMessageController.Data> OnTexturePasted;
	public event Action<PastedTextureData, ChatMessageController.Data> OnTextureEdit;

	public event Action<vim.Marker.Comment> OnCommentClicked;
	public event Action<vim.Marker.MarkupsComment> OnMarkupsImageCommentClicked;
	public event Action<MarkerAttach> OnAttachClicked;

	/// <summary>
	/// Bundles the data for OnCdeAttachClicked. ShowCdeAttachmentInEmbeddedOrExternalViewer does
	/// nothing unless both diff and cdeLink are non-null.
	/// </summary>
	public struct CdeAttachClick
	{
		public vim.Marker marker { get; }
		public vim.Marker.DiffComment diff { get; }
		public vim.Marker.CDELink cdeLink { get;  }

		public CdeAttachClick(vim.Marker marker, vim.Marker.DiffComment diff, vim.Marker.CDELink link)
		{
			this.marker = marker;
			this.diff = diff;
			this.cdeLink = link;
		}
	}
	public event Action<CdeAttachClick> OnCdeAttachClicked;

	/// <summary>
	/// Buffer in pixels above the scroll view. Older messages keep being created until the first
	/// element's absolute y falls below -1000. RefreshOffset declares a local variable with the
	/// same name, which hides this constant there.
	/// </summary>
	const float topOffset = 1000f;

	/// <summary>
	/// Row backgrounds alternate between Color.white and this light gray.
	/// </summary>
	Color grayBackground = ColorsDef.FromInt(240, 240, 240);
	/// <summary>
	/// orderedComments holds every filtered message union for the bound marker, whether or not its
	/// element has been created. messagesGUIDs holds the string form of each GUID in those unions
	/// and is used to tell edited comments from new ones. visibleChatElements holds the
	/// instantiated elements, which mirror the tail of orderedComments in the same order.
	/// </summary>
	List<IMessagesUnion> orderedComments = new List<IMessagesUnion>();
	HashSet<string> messagesGUIDs = new HashSet<string>();
	List<iChatElement> visibleChatElements = new List<iChatElement>(); //visible to user

	/// <summary>
	/// Set from outside. ScrollToAttach consumes it and resets it to null. While it is non-null,
	/// InsertGameObjs does not jump to the bottom.
	/// </summary>
	[NonSerialized] public IAttachId attachIdToSelect;

	UnreadCommentTracker unreadCommentTracker;
	FilterConnection filterConnection;
	/// <summary>
	/// Assigned in Init and null before that call. The coroutines and ReadComments dereference it.
	/// </summary>
	IGetEventedProperty<bool> IsVisibleOnSceen;
	/// <summary>
	/// Scroll position that Update and CheckIfNeedToCreateVisibleMessages reapply while
	/// scrollView.ignoreScrollBars is set.
	/// </summary>
	float lastScrollPos;

	Markers2.eGoBackToChatModes chatType = Markers2.eGoBackToChatModes.IssueTracker;

	void Awake()
	{
		blockArea.clickCallback += () => { };
		// Recomputes input box visibility whenever permissions or the loaded project change,
		// because RefreshMessagesControllerVisibility depends on both.
		Markers2.Instance.OnPermissionsChanged += RefreshMessagesControllerVisibility;
		Markers2.Instance.OnLoadedProjectChanged += (p) => { RefreshMessagesControllerVisibility(); };
		IGUIMsgWithScroll_VisibilityObserver.OnChangedS += HandleMessageBoxWithScroll;
	}

	void IChatItemsClickHandler.HandleClick(vim.Marker.MarkupsComment markupCmnt)
	{
		OnMarkupsImageCommentClicked?.Invoke(markupCmnt);
	}

	void IChatItemsClickHandler.HandleClick(vim.Marker.AttachmentComment attach)
	{
		// Reads markerComponent.data without a null test, so a marker must be bound when this
		// runs. The event fires only if TryCreate yields a value.
		var attachOpt = MarkerAttach.TryCreate(markerComponent.data, attach);
		if (attachOpt.HasValue)
		{
			OnAttachClicked?.Invoke(attachOpt.Value);
		}
	}

	void IChatItemsClickHandler.HandleClick(vim.Marker.DiffComment diff, vim.Marker.CDELink link)
	{
		if (markerComponent != null)
		{
			OnCdeAttachClicked?.Invoke(new CdeAttachClick(markerComponent.data, diff, link));
		}
	}

	/// <summary>
	/// Wires the input controller's events. Becoming visible triggers ReadComments. A height change
	/// of the filter panel shifts the chat margins and recomputes the input's maximum height.
	/// </summary>
	public void Init(IGetEventedProperty<bool> IsVisibleOnSceen)
	{
		filterConnection = new FilterConnection(filters);

		this.IsVisibleOnSceen = IsVisibleOnSceen;
		messageController.SetMaxHeightContainer(chatContainer);
		messageController.OnSend += HandleSend;
		messageController.OnNeedAttachCDELinks += HandleNeedAttachCDELinks;
		messageController.OnTexturePasted += MessageController_OnTexturePasted;
		messageController.OnTextureEditPressed += MessageController_OnTextureEditPressed;
		messageController.OnHeightChanged += RefreshOffset;
		IsVisibleOnSceen.OnChanged += (visible) => {
			if (visible) { ReadComments(); }
		};

		unreadCommentTracker = new UnreadCommentTracker();
		filters.OnHeightChanged += ()=>
		{
			RefreshOffset();
			messageController.RefreshMessageMaxHeight(false);
		};
	}

	public void SetChatType(Markers2.eGoBackToChatModes chatType)
	{
		this.chatType = chatType;
	}

	public void SetInputText(string text)
	{
		messageController.SetText(text);
	}

	/// <summary>
	/// Refills the input box from a Data snapshot: attachments first, then text. One example is the
	/// snapshot handed to OnTexturePasted after the input was cleared.
	/// </summary>
	public void FillInputData(ChatMessageController.Data inputData)
	{
		foreach (var attch in inputData.attaches)
		{
			messageController.AddAttach(attch);
		}
		messageController.SetText(inputData.text);
	}

	public void EndEditTexture(ChatMessageController.Data inputData)
	{
		foreach (var attch in inputData.attaches)
		{
			messageController.AddAttach(attch);
		}
		messageController.SetText(inputData.text);
	}

	public void TakePhoto(bool autoSend)
	{
		messageController.TakePhoto(autoSend, false, true);
	}

	public enum eChatElement
	{
		ATTACHES,
		TEXT,
		MARKUP,
	};

	void MessageController_OnTexturePasted(Texture2D texture)
	{
		// Takes a snapshot and clears the input without disposing it, so the attachments travel
		// inside ctrlData to the subscriber.
		var ctrlData = GetCurrentInputDataAndClearItWithoutDispose();
		if ((OnTexturePasted != null) && (markerComponent != null))
		{
			OnTexturePasted(new PastedTextureData(markerComponent, new LocalTexture(texture)), ctrlData);
		}
		else
		{
			TextureHelper.DestroyTexture(texture);
		}
	}

	void MessageController_OnTextureEditPressed(Texture2D texture, int editedIndex)
	{
		var ctrlData = GetCurrentInputDataAndClearItWithoutDispose();
		// Same flow as a paste, but it records which attachment index is being edited so the
		// receiver knows which one to replace.
		ctrlData.editedTextureIndex = editedIndex;
		if ((OnTextureEdit != null) && (markerComponent != null))
		{
			OnTextureEdit(new PastedTextureData(markerComponent, new LocalTexture(texture)), ctrlData);
		}
		else
		{
			TextureHelper.DestroyTexture(texture);
		}
	}

	void Start()
	{
		// Logs an error if Init was skipped. The coroutines below would then fail on the null
		// IsVisibleOnSceen.
		if (IsVisibleOnSceen == null)
		{
			Debug.LogError("forgot to call Init");
		}
		this.RefreshMessagesControllerVisibility();
		RefreshOffset();
		StartCoroutine(CheckToReadMessages());
		StartCoroutine(CheckIfNeedToCreateVisibleMessages());
	}

	public void ToggleBlock(bool blocked)
	{
		blockArea.setEnabled(blocked);
		container.refreshRect();
	}

	/// <summary>
	/// Polls every 0.7 s and marks comments read while the chat is visible and scrolled within 10
	/// px of the bottom.
	/// </summary>
	IEnumerator CheckToReadMessages()
	{
		float checkTime = 0.7f;

		while (true)
		{
			if (IsVisibleOnSceen.Value && IsAtTheBottomOfScroll())
			{
				ReadComments();
			}

			yield return new WaitForSeconds(checkTime);
		}
	}

	/// <summary>
	/// Passing the already bound marker only retries the pending attachment scroll. Any other value
	/// first runs Clear, which stashes the draft and destroys the elements. A non-null marker is
	/// then bound, its draft is restored and its comments are loaded. The handler is removed before
	/// it is added, so it stays registered once.
	/// </summary>
	public void Refresh(MarkerComponent comp, ClashPair? clashId)
	{
		if (ReferenceEquals(markerComponent, comp))
		{
			ScrollToAttach();
			return;
		}
		Clear();
		if (comp != null)
		{
			markerComponent = comp;
			RefreshMessage();
			AddComments();
			MarkerChatFilterService.Instance.OnChanged -= HandleFiltersChanged;
			MarkerChatFilterService.Instance.OnChanged += HandleFiltersChanged;
			MarkerChatFilterService.Instance.Connect(filterConnection);
		}
	}

	/// <summary>
	/// A filter change rebuilds the whole chat, because GetMessages applies the filters while it
	/// builds unions.
	/// </summary>
	void HandleFiltersChanged()
	{
		if (markerComponent != null)
		{
			ClearComments();
			AddComments();
		}
	}

	/// <summary>
	/// Restores the draft text that ClearMessage saved for this marker, if there is one.
	/// </summary>
	void RefreshMessage()
	{
		RefreshMessagesControllerVisibility();
		var dataOpt = Singleton<MarkersStash>.Instance.Load(markerComponent.data);
		if (dataOpt != null)
		{
			messageController.SetText(dataOpt.text);
		}
	}

	/// <summary>
	/// Converts all non-null comments, stores the unions and their GUIDs, and creates the first
	/// visible batch. It then calls SyncComments with ReadComments as the callback.
	/// </summary>
	void AddComments()
	{
		var notNullComments = markerComponent.data.notNullComments();
		var newComments = GetMessages(markerComponent, notNullComments);
		orderedComments.AddRange(newComments);
		AddGuids(messagesGUIDs, newComments);

		CreateMoreVisibleMessages();

		Markers2.Instance.SyncComments(markerComponent.data, ReadComments);
	}

	/// <summary>
	/// The chat's top margin equals the filter panel height. The scroll view's bottom margin equals
	/// the input box height, or 0 when the box is disabled. For example, filters at 40 px and an
	/// input at 120 px give margins of 40 top and 120 bottom.
	/// </summary>
	void RefreshOffset()
	{
		int topOffset = (int)filters.container.rect.height;
		int inMotionOffset = messageController.container.enabled ? (int)messageController.container.rect.height : 0;
		chatContainer.setMargin(new RectOffset(0, 0, topOffset, 0));
		scrollView.container.setMargin(new RectOffset(0, 0, 0, inMotionOffset));
	}

	/// <summary>
	/// Stores each GUID as a string. The set ignores duplicates.
	/// </summary>
	static void AddGuids(HashSet<string> set, List<IMessagesUnion> msgs)
	{
		foreach (var m in msgs)
		{
			foreach (var guid in m.GetGuids())
			{
				set.Add(guid.ToString());
			}
		}
	}

	/// <summary>
	/// Handles comments pushed for the bound marker and ignores comments for any other marker. A
	/// known GUID counts as an edit. Only edits whose element already exists are refreshed, and
	/// unions not yet instantiated keep their old data.
	/// </summary>
	public void HandleCurrentMarkerCommentsAdded(MarkerComponent marker, List<vim.Marker.Comment> comments)
	{
		if (comments == null)
		{
			return;
		}

		if (!ReferenceEquals(markerComponent, marker))
		{
			return;
		}

		if (!comments.Any())
		{
			return;
		}

		RefreshMessagesControllerVisibility();
		// Number of elements before this call. Elements from this index onward are the new ones
		// that need order, date and background.
		var lastIndx = visibleChatElements.Count;

		//split comments into 2 groups:
		//1) already existing - lets update them
		//2) new ones - lets create gameobjects
		var notCreatedCmnts = new List<vim.Marker.Comment>();
		var editedCmnts = new List<vim.Marker.Comment>();
		foreach (var cmnt in comments)
		{
			if (messagesGUIDs.Contains(cmnt.GUID.ToString()))
			{
				editedCmnts.Add(cmnt);
			}
			else
			{
				notCreatedCmnts.Add(cmnt);
			}
		}
		//1) update
		foreach (var cmnt in editedCmnts)
		{
			int visibleIndx = visibleChatElements.FindIndex(e => e.GetComments().Exists(c => c.GUID == cmnt.GUID));
			if (visibleIndx >= 0)
			{
				visibleChatElements[visibleIndx].RefreshCommonData(cmnt);
			}
		}
		//2) create messages
		var newComments = GetMessages(marker, notCreatedCmnts);
		AddGuids(messagesGUIDs, newComments);
		// If the last stored union and the first new union are both attachment blocks with the
		// same date and reporter, the new attachments go into the existing element. The scroll
		// area and scroll position both grow by the height delta, so the view does not jump. When
		// orderedComments is empty, nothing is instantiated here; CreateMoreVisibleMessages later
		// creates the new unions from orderedComments.
		if (orderedComments.Any() && newComments.Any())
		{
			var lastMsgUnion = orderedComments.Last() as AttachmentsUnion;
			var firstMsgUnion = newComments[0] as AttachmentsUnion;
			float deltaHeight;
			if ((lastMsgUnion != null) 
				&& (firstMsgUnion != null) 
				&& lastMsgUnion.TryMerge(firstMsgUnion, prefabs, out deltaHeight))
			{ //handle case when last is attachments and new ones are attachments too
			    scrollView.areaHeight += deltaHeight;
				scrollView.setVerticalScrollPosition(scrollView.scrollPosition.y + deltaHeight);
			    scrollView.refreshRect();
				newComments.RemoveAt(0);
			}
			CreateMessagesAndAdd(newComments);
		}

		// Runs after the merge removed the first union, so a merged block is not stored twice.
		orderedComments.AddRange(newComments); //just to keep all data

		if (visibleChatElements.Count > lastIndx)
		{
			//refresh order&date&background of created messages
			RefreshElementsOrder(lastIndx);
			// New rows continue the alternation from the last pre-existing row. For example,
			// lastIndx 5 uses row 4 as the reference. With no prior rows, row 0 is its own
			// reference.
			int backgroundBasedOn = lastIndx > 0 ? lastIndx - 1 : 0;
			RefreshVisibleElementsBackground(lastIndx, visibleChatElements.Count-1, backgroundBasedOn);
			RefreshScrollAreaHeight();
		}
	}

	/// <summary>
	/// The order matters: ClearMessage reads markerComponent to stash the draft, so markerComponent
	/// is nulled last.
	/// </summary>
	public void Clear()
	{
		MarkerChatFilterService.Instance.OnChanged -= HandleFiltersChanged;
		MarkerChatFilterService.Instance.Disconnect(filterConnection);
		ClearMessage();
		ClearComments();
		unreadCommentTracker.Clear();
		markerComponent = null;
	}

	void ClearComments()
	{
		// Destroy is deferred to the end of the frame. Detaching the parent removes the element
		// from the container at once.
		visibleChatElements.ForEach(e => {
			GameObject.Destroy(e.gObject);
			e.gObject.transform.parent = null;
		});
		visibleChatElements.Clear();
		orderedComments.Clear();
		messagesGUIDs.Clear();
		RefreshMoreMessagesButton();
		scrollView.areaHeight = 0;
		scrollView.scrollPosition = Vector2.zero;
		scrollView.refreshRect();
	}

	void ClearMessage()
	{
		// Saves the draft for the marker only if it is non-empty. Clear(true) is used here, while
		// GetCurrentInputDataAndClearItWithoutDispose uses Clear(false).
		if (markerComponent != null)
		{
			var text = messageController.GetText();
			if (!string.IsNullOrEmpty(text))
			{
				Singleton<MarkersStash>.Instance.Save(markerComponent.data, text);
			}
		}

		messageController.Clear(true);
		messageController.container.setEnabled(false);
	}

	void CreateMessagesAndAdd(List<IMessagesUnion> newComments)
	{
		CreateMessagesAndInsert(visibleChatElements.Count, newComments);
	}

	/// <summary>
	/// Calls Create on each union and inserts the resulting elements as one block at indx. Index 0
	/// is used when prepending older messages.
	/// </summary>
	void CreateMessagesAndInsert(int indx, List<IMessagesUnion> msgUnions)
	{
		if (msgUnions.Any())
		{
			var uiElementsUnion = new List<iChatElement>(msgUnions.Count);
			foreach (var uiElement in msgUnions)
			{
				iChatElement element = uiElement.Create(prefabs, this);
				uiElementsUnion.Add(element);
			}
			InsertGameObjs(uiElementsUnion, indx);
		}
	}

	/// <summary>
	/// Names each element's GameObject after its 1-based position from fromIndx onward. Every later
	/// element is renamed because an insertion shifts them all.
	/// </summary>
	void RefreshElementsOrder(int fromIndx = 0)
	{
		for (int i = fromIndx; i < visibleChatElements.Count; i++)
		{
			iGUIHelper.RenameByOrder(visibleChatElements[i].gObject, i + 1);
		}
	}

	/// <summary>
	/// Rows with the same parity as basedOn take its color, and the other rows take the opposite
	/// color. For example, if row 4 is white, rows 5 and 7 turn gray and row 6 turns white.
	/// Arguments outside the list log an error and change nothing.
	/// </summary>
	void RefreshVisibleElementsBackground(int fromIndx, int toIndx, int basedOn)
	{
		var count = visibleChatElements.Count;
		if ((fromIndx > toIndx) || (fromIndx < 0) || (toIndx < 0) || (basedOn < 0) || (fromIndx >= count) || (toIndx >= count) || (basedOn >= count))
		{
			Debug.LogError("this shouldnt happen " + fromIndx + " " + toIndx + " " + basedOn+" "+visibleChatElements.Count);
			return;
		}
		var basedOnColor = visibleChatElements[basedOn].GetBackground;
		var otherColor = basedOnColor == Color.white ? grayBackground : Color.white;
		var basedOnModulo = basedOn % 2;
		for (int i = fromIndx; i <= toIndx; i++)
		{
			visibleChatElements[i].SetBackground((i % 2) == basedOnModulo ? basedOnColor : otherColor);
		}
	}

	/// <summary>
	/// Opens the gallery on its history or default view and starts an attach operation for the
	/// bound marker and the current chat type.
	/// </summary>
	void HandleNeedAttachCDELinks()
	{
		var data = this.markerComponent;
		var galleryInstance = LSingleton<Gallery>.Instance;
		galleryInstance.ShowHistoryOrDefault();
		galleryInstance.StartAttachOperation(data, chatType);
	}

	/// <summary>
	/// Takes a snapshot and clears the input, then converts it into comments along with per-type
	/// counts. The filter connection is notified even when the list is empty. Only a non-empty list
	/// records statistics, drops the stashed draft, sends the comments and refocuses the text
	/// field.
	/// </summary>
	void HandleSend()
	{
		if (markerComponent == null)
		{
			return;
		}

		var ctrlData = GetCurrentInputDataAndClearItWithoutDispose();
		int textCmntCount, diffCmntCount, excessAttachCount;
		var comments = MarkersHelper.GetComments(ctrlData, out textCmntCount, out diffCmntCount, out excessAttachCount);
		var marker = this.markerComponent.data;
		filterConnection.FireComments(marker, comments);
		if (comments.Count > 0)
		{
			Statistics.AddStat(StatActionType.AttachIssueComment);
			for (int i = 0; i < textCmntCount; i++) { Statistics.AddStat(StatActionType.IssueCommentTxt); }
			for (int i = 0; i < diffCmntCount; i++) { Statistics.AddStat(StatActionType.IssueCommentDiff); }
			for (int i = 0; i < excessAttachCount; i++) { Statistics.AddStat(StatActionType.IssueCommentAttach); }

			Singleton<MarkersStash>.Instance.ClearSavedData(marker);
			Markers2.Send(marker, comments);
			messageController.SetFocusOnText();
		}
	}

	ChatMessageController.Data GetCurrentInputDataAndClearItWithoutDispose()
	{
		var ctrlData = messageController.GetCurrentData();
		messageController.Clear(false);
		return ctrlData;
	}

	bool IToggleConsumer.IsActive { get { return IsVisibleOnSceen.Value; } }
	void IConsumer.Consume(IReusableData inputData)
	{
		// Marks the four arrow keys as consumed while the text field has focus.
		if (messageController.isTextFocused())
		{
			inputData.ConsumeKey(KeyCode.DownArrow);
			inputData.ConsumeKey(KeyCode.UpArrow);
			inputData.ConsumeKey(KeyCode.LeftArrow);
			inputData.ConsumeKey(KeyCode.RightArrow);
		}
	}

	void IConsumer.Fill(Input2Log log)
	{
		log.Add("arrows consumed");
	}

	/// <summary>
	/// Each pass scrolls to a pending attachment and creates older messages if needed. If the
	/// element count changed, the current scroll position is pinned across two end-of-frame waits,
	/// with Update reapplying it each frame, and then released. Otherwise the pass sleeps 0.5 s.
	/// </summary>
	IEnumerator CheckIfNeedToCreateVisibleMessages()
	{
		while (true)
		{
			int startVisibleCount = visibleChatElements.Count;
			ScrollToAttach();
			CreateMoreVisibleMessages();
			if (visibleChatElements.Count != startVisibleCount)
			{
				scrollView.ignoreScrollBars = true;
			}

			if (scrollView.ignoreScrollBars)
			{ //handle force smooth scroll
				lastScrollPos = scrollView.scrollPosition.y;
				yield return new WaitForEndOfFrame();
				scrollView.setVerticalScrollPosition(lastScrollPos);
				yield return new WaitForEndOfFrame();
				scrollView.setVerticalScrollPosition(lastScrollPos);
				scrollView.ignoreScrollBars = false;
			}
			else
			{
				yield return new WaitForSeconds(0.5f);
			}
		}
	}

	void Update()
	{
		if (scrollView.ignoreScrollBars)
		{ //handle force smooth scroll
			scrollView.setVerticalScrollPosition(lastScrollPos);
		}
	}

	void HandleMessageBoxWithScroll(bool visible)
	{
		iGUIHelper.SetScrollsContainerPassive(scrollView, visible);
	}

	/// <summary>
	/// The input box is visible only when a marker is bound and still exists, the user may create
	/// comments on it, and project changes are allowed. Margins are recomputed only when the
	/// visibility actually flips.
	/// </summary>
	void RefreshMessagesControllerVisibility()
	{
		Markers2 mrks = Markers2.Instance;
		bool visible = markerComponent != null && mrks.MarkerExists(markerComponent) && MarkersHelper.IsEnabled(vim.Marker.OP.CreateComment, markerComponent.data) && !LoadedProject.AllChangeOperationsDisabled();
		if (messageController.container.enabled != visible)
		{
			messageController.container.setEnabled(visible);
			RefreshOffset();
		}
	}

	void ReadComments()
	{
		// Marks comments read only when there are unread ones, the chat is visible and no chat
		// filter is active.
		if (markerComponent != null && markerComponent.data.UnreadComments > 0 && IsVisibleOnSceen.Value)
		{
			if (!MarkerChatFilterService.HasAnyFilter())
			{
				Markers2.Instance.ReadComments(markerComponent);
			}
		}
	}

	/// <summary>
	/// There are two triggers. The first is when nothing is instantiated yet but data exists. The
	/// second is when mouse button 0 is not held and the "show more" button's top lies no more than
	/// 20 px above the scroll view's top, or anywhere below it.
	/// </summary>
	void CreateMoreVisibleMessages()
	{
		bool needToCreateNew = visibleChatElements.Any() == false && orderedComments.Any();
		bool needToCreateNewOnScroll = needToCreateNew;
		if (!needToCreateNew)
		{
			const int fewPIxels = 20;
			bool scrolling = !Input.GetMouseButton(0);
			needToCreateNewOnScroll = scrolling && showMoreMessagesButtonContainer.getAbsoluteRectNonScaled().y + fewPIxels >= scrollView.getAbsoluteRectNonScaled().y;
		}

		if (needToCreateNew || needToCreateNewOnScroll)
		{
			int needToCreateFromIndx = -1;
			if (!orderedComments.Any()) { return; }

			// Creation starts from the newest union when nothing is visible. Otherwise it starts
			// just before the oldest created union, and only while the first element is still
			// inside the 1000 px buffer.
			if (!visibleChatElements.Any())
			{
				needToCreateFromIndx = orderedComments.Count - 1;
			}
			else if (visibleChatElements.First().mContainer.getAbsoluteRectNonScaled().y >= -topOffset)
			{
				needToCreateFromIndx = GetLeastVisibleIndex() - 1;
			}

			if (needToCreateFromIndx < 0) { return; }

			int maxElementsToCreateInOneStep = 9;
			int numOfVisibleBeforeCreatedElements = visibleChatElements.Count();
			float lastScrollAreaHeight = scrollView.areaHeight;

			// Prepends batches of up to 9 unions going backward, and stops once the first element
			// is more than 1000 px above. For example, a start of 20 gives batches 12..20, then
			// 3..11, then 0..2, because offset -6 shrinks the size to 3.
			for (int i = needToCreateFromIndx; i >= 0; i -= maxElementsToCreateInOneStep)
			{
				var mightCreateMsgOffset = i - maxElementsToCreateInOneStep + 1;
				int mightCreateMsgSize = maxElementsToCreateInOneStep;
				if (mightCreateMsgOffset < 0)
				{
					mightCreateMsgSize += mightCreateMsgOffset;
					mightCreateMsgOffset = 0;
				}
				CreateMessagesAndInsert(0, orderedComments.GetRange(mightCreateMsgOffset, mightCreateMsgSize));
				RefreshDueToNewElements(ref lastScrollAreaHeight);
				if (visibleChatElements.First().mContainer.getAbsoluteRectNonScaled().y < -topOffset)
				{
					break;
				}
			}
			if (visibleChatElements.Count() != numOfVisibleBeforeCreatedElements)
			{
				// The new rows occupy indices 0 to added-1. They are colored relative to the
				// oldest pre-existing row, which now sits at index added. For example, 6 existing
				// rows plus 9 added rows use row 9 as the reference.
				int backgroundBasedOn = numOfVisibleBeforeCreatedElements > 0 ? (visibleChatElements.Count() - numOfVisibleBeforeCreatedElements) : 0; //oldest is basedOn
				RefreshVisibleElementsBackground(0, visibleChatElements.Count() - numOfVisibleBeforeCreatedElements - 1, backgroundBasedOn);
			}
		}


	}

	/// <summary>
	/// The "show more" button stays visible while the oldest union has not been instantiated.
	/// </summary>
	void RefreshMoreMessagesButton()
	{
		bool visible = orderedComments.Any() && !orderedComments.First().IsCreated;
		if (showMoreMessagesButtonContainer.enabled != visible)
		{
			showMoreMessagesButtonContainer.setEnabled(visible);
		}

	}

	/// <summary>
	/// Returns the index of the first created union, or -1 if none. GetMaxNotVisibleIndex returns
	/// the last uncreated union, or -1 if none.
	/// </summary>
	int GetLeastVisibleIndex() { return orderedComments.FindIndex((c) => { return c.IsCreated; }); }
	int GetMaxNotVisibleIndex() { return orderedComments.FindLastIndex((c) => { return !c.IsCreated; }); }
	/// <summary>
	/// After elements are prepended, the scroll position advances by the growth in area height so
	/// the same content stays in view, clamped to the maximum offset. For example, an area going
	/// from 2000 to 2600 with position 300 moves to 900. lastScrollAreaHeight is updated for the
	/// next batch.
	/// </summary>
	void RefreshDueToNewElements(ref float lastScrollAreaHeight)
	{
		RefreshMoreMessagesButton();
		RefreshElementsOrder();
		RefreshScrollAreaHeight();

		var maxScrollOffset = scrollView.areaHeight - scrollView.rect.height;

		var newPosY = scrollView.areaHeight - lastScrollAreaHeight;
		scrollView.setVerticalScrollPosition(Mathf.Min(newPosY + scrollView.scrollPosition.y, maxScrollOffset));
		scrollView.refreshRect();
		lastScrollAreaHeight = scrollView.areaHeight;
	}

	/// <summary>
	/// Counts as the bottom when less than 10 px of content remains below the viewport.
	/// </summary>
	bool IsAtTheBottomOfScroll() { return scrollView.areaHeight - scrollView.scrollPosition.y - scrollView.getAbsoluteRectNonScaled().height < 10; }
	void InsertGameObjs(List<iChatElement> chatElems, int indxAt)
	{
		// The bottom check happens before insertion so it reflects the old layout. Dates are
		// refreshed for the inserted range plus one neighbour on each side.
		bool atbottom = IsAtTheBottomOfScroll();
		visibleChatElements.InsertRange(indxAt, chatElems);
		RefreshDates(indxAt-1, indxAt+ chatElems.Count);
		foreach (var d in chatElems)
		{
			d.gObject.transform.parent = chatElemsContainer.transform;
			d.heightChanged += RefreshScrollAreaHeight;

			// Captures the element in a local copy for the click closure.
			var d_ = d;
			d.OnClick += () => OnItemClick(d_);
		}
		// Sticks to the bottom only if the user was already there and no attachment selection is
		// pending.
		if (atbottom && attachIdToSelect == null)
		{
			StopCoroutine("RepositionScrollOnBottom");
			StartCoroutine(RepositionScrollOnBottom());
		}
	}

	/// <summary>
	/// Reports the element's last comment. For an attachment block, that is the last attachment in
	/// the group.
	/// </summary>
	void OnItemClick(iChatElement elem)
	{
		var comments = elem.GetComments();
		vim.Marker.Comment lastComment = null;
		if (comments.Count > 0)
		{
			lastComment = comments.Last();
		}
		if ((OnCommentClicked != null) && (lastComment != null))
		{
			OnCommentClicked(lastComment);
		}
	}

	/// <summary>
	/// The date is shown on row 0 and on any row whose local calendar day differs from the previous
	/// row. For example, 23:50 followed by 00:10 on the next day shows the date. Indices outside
	/// the list are skipped.
	/// </summary>
	void RefreshDates(int fromIndx, int toIndx)
	{
		for (int i = fromIndx; i <= toIndx; i++)
		{
			if ((i >= 0) && (i < visibleChatElements.Count))
			{
				int j = i;
				var elem = visibleChatElements[j];

				if (j == 0)
				{
					elem.ShowDate(elem.Date);
				}
				else
				{
					var prevDate = visibleChatElements[j - 1].Date.ToLocalTime();
					var thisDate = elem.Date.ToLocalTime();
					bool notOnThisDay = prevDate.DayOfYear != thisDate.DayOfYear || prevDate.Year != thisDate.Year;
					if (notOnThisDay)
					{
						elem.ShowDate(elem.Date);
					}
					else
					{
						elem.HideDate();
					}
				}
			}
		}
	}

	/// <summary>
	/// The scroll area height is the sum of all element heights, plus 48 px while the "show more"
	/// button is enabled.
	/// </summary>
	void RefreshScrollAreaHeight()
	{
		float height = 0;
		foreach (var d in visibleChatElements)
		{
			height += d.mContainer.rect.height;
		}
		if (showMoreMessagesButtonContainer.enabled)
		{
			height += 48;
		}
		scrollView.areaHeight = height;
		scrollView.refreshRect();
	}

	/// <summary>
	/// Waits one frame, then scrolls to the bottom using the current area height and marks comments
	/// read.
	/// </summary>
	IEnumerator RepositionScrollOnBottom()
	{
		yield return null;
		scrollView.scrollPosition = new Vector2(0, scrollView.areaHeight - scrollView.getAbsoluteRectNonScaled().height);
		ReadComments();
	}

	/// <summary>
	/// Runs only with a pending attachment that belongs to the bound marker while the chat is
	/// visible.
	/// </summary>
	void ScrollToAttach()
	{
		if (attachIdToSelect == null)
		{
			return;
		}
		if (markerComponent == null)
		{
			return;
		}
		if (!attachIdToSelect.isThisIssue(markerComponent.data))
		{
			return;
		}
		if (!IsVisibleOnSceen.Value)
		{
			return;
		}

		scrollView.refreshRect();
		float y = 0;
		// HasThis succeeds only for created attachment blocks, so the target must already be
		// instantiated. If no union matches, the selection is dropped.
		int attachIndx = orderedComments.FindIndex((u) => u.HasThis(attachIdToSelect, out y));
		if (attachIndx < 0)
		{
			attachIdToSelect = null;
			return;
		}
		var attachUnion = orderedComments[attachIndx];

		// Instantiates every uncreated union from 10 before the target up to the last uncreated
		// one. For example, a target at 25 with the last uncreated at 19 creates 15..19. All rows
		// are then recolored relative to the last row.
		int minFloorIndx = Mathf.Max(0, attachIndx - 10);
		int maxCeilIndx = GetMaxNotVisibleIndex();
		if ((maxCeilIndx != -1) && (minFloorIndx <= maxCeilIndx))
		{
			var lastScrollAreaHeight = scrollView.areaHeight;
			CreateMessagesAndInsert(0, orderedComments.GetRange(minFloorIndx, maxCeilIndx - minFloorIndx + 1));
			RefreshDueToNewElements(ref lastScrollAreaHeight);
			RefreshVisibleElementsBackground(0, visibleChatElements.Count - 1, visibleChatElements.Count - 1);
		}

		// Scrolls smoothly so the target's y ends up at half the container height minus 87 px
		// below the scroll view's top.
		var heightCenter = scrollView.container.rect.height / 2 - 87;
		var scrollViewPosition = scrollView.getAbsoluteRectNonScaled();

		var scrollHeightToMove = y - heightCenter - scrollViewPosition.y;
		var toPositionOffset = scrollView.scrollPosition + new Vector2(0, scrollHeightToMove);

		scrollView.scrollTo(toPositionOffset); //scroll with smoothing
		attachIdToSelect = null;
	}

	/// <summary>
	/// Converts each comment into messages, where a diff may yield several, and drops nulls and
	/// filter misses. Runs of consecutive messages with equal date and reporter are then grouped.
	/// Within a run, attachment messages collect into one AttachmentsUnion placed before the run's
	/// other unions. For example, a run of text, attach, attach becomes an AttachmentsUnion of 2
	/// followed by a text union.
	/// </summary>
	List<IMessagesUnion> GetMessages(MarkerComponent issue, List<vim.Marker.Comment> plist)
	{
		plist = plist ?? new List<vim.Marker.Comment>();

		var messages = plist.SelectMany(c => Convert(issue.data, c)).Where(m => (m != null) && MarkerChatFilterService.MatchFilter(m)).ToList();

		var retUnions = new List<IMessagesUnion>();
		if (!messages.Any())
		{
			return retUnions;
		}

		for (int i = 0; i < messages.Count; i++)
		{
			var startIndx = i;
			var msg = messages[startIndx];
			i++;
			// The inner loop moves i past the end of the current run.
			for (; i < messages.Count && MessagesByDateAndReporter.Compare(msg.cmnt, messages[i].cmnt) == 0; i++) { }
			i--; // needs to return on the last element that is correct

			var endIndx = i;
			int normalElemsCnt = 0;
			List<ICanBeAddedTo_MarkerAttachmentsElement> attachElements = null;
			for (int j = startIndx; j <= endIndx; j++)
			{
				var msg_ = messages[j];

				ICanBeAddedTo_MarkerAttachmentsElement attachElem;
				IMessagesUnion union;
				msg_.GetAttachElemOrSingleObj(out attachElem, out union);

				if( attachElem != null )
				{
					if(attachElements == null)
					{
						attachElements = new List<ICanBeAddedTo_MarkerAttachmentsElement>();
					}
					attachElements.Add(attachElem);
				}
				else if (union != null)
				{
					normalElemsCnt++;
					retUnions.Add(union);
				}
				else
				{
					Debug.LogError("Exception: unsupported msg " + msg_.GetType());
				}
			}

			if (attachElements != null)
			{
				var attachImgs = new AttachmentsUnion(attachElements);
				// Count minus normalElemsCnt is where this run's single unions begin, so the
				// attachment block goes ahead of them.
				retUnions.Insert(retUnions.Count - normalElemsCnt, attachImgs);
			}
		}

		return retUnions;
	}

	/// <summary>
	/// Orders messages by creation time, then by a culture-sensitive comparison of Reporter. The
	/// same reference compares equal. Only the equality test is used in this class.
	/// </summary>
	struct MessagesByDateAndReporter : IComparer<IMessage>
	{
		public int Compare(IMessage a, IMessage b)
		{
			return Compare(a.cmnt, b.cmnt);
		}

		public static int Compare(vim.Marker.Comment a, vim.Marker.Comment b)
		{
			if (ReferenceEquals(a, b))
			{
				return 0;
			}
			var dateCmp = DateTime.Compare(a.Created, b.Created);
			if (dateCmp != 0)
			{
				return dateCmp;
			}
			return string.Compare(a.Reporter, b.Reporter);
		}
	}

	/// <summary>
	/// Data for one chat element. IsCreated tells whether its element has been instantiated.
	/// </summary>
	interface IMessagesUnion
	{
		bool IsCreated { get; }
		IEnumerable<Guid> GetGuids();
		iChatElement Create(Prefabs prefabs, IChatItemsClickHandler clickHandler);
		bool HasThis(IAttachId attachIdToSelect, out float y);
	}

	/// <summary>
	/// Pairs a comment with its marker. Subclasses decide how filters match and whether the message
	/// joins an attachment block.
	/// </summary>
	abstract class BaseMessage<T> : IMessage where T : vim.Marker.Comment
	{
		public readonly vim.Marker marker;
		public readonly T cmnt;

		protected BaseMessage(vim.Marker marker, T cmnt)
		{
			this.marker = marker;
			this.cmnt = cmnt;
		}

		vim.Marker.Comment IFiltarableMessage.cmnt => cmnt;

		public abstract bool IsMatchesTypes(MarkerChatFilterContext.TypeFilterFlags typeFlags);
		public abstract bool IsMatchesStringFilter(Regex wildcardRegex);
		public abstract void GetAttachElemOrSingleObj(out ICanBeAddedTo_MarkerAttachmentsElement attachElem, out IMessagesUnion union);
		public abstract IAttachmentViewerCaller TryGetEmbeddedViewerCaller();
	}

	/// <summary>
	/// One message produces one element. A repeated Create logs an error and returns the existing
	/// element. HasThis always returns false, so only attachment blocks can be scroll targets.
	/// </summary>
	abstract class SingleMessageAsUnion<MSG, CMNT, UIELEM> : IMessagesUnion
		where MSG : BaseMessage<CMNT>
		where CMNT : vim.Marker.Comment
		where UIELEM : iChatElement
	{
		protected readonly MSG msg;
		UIELEM uielem;

		protected SingleMessageAsUnion(MSG msg)
		{
			this.msg = msg;
		}

		bool IMessagesUnion.IsCreated => uielem != null;

		IEnumerable<Guid> IMessagesUnion.GetGuids()
		{
			yield return msg.cmnt.GUID;
		}

		public iChatElement Create(Prefabs prefabs, IChatItemsClickHandler handler)
		{
			if (uielem == null)
			{
				uielem = InnerCreate(prefabs, handler);
			}
			else
			{
				DebugConsole.LogError("Exception unexpected chat elem " + GetType());
			}
			return uielem;
		}

		public abstract UIELEM InnerCreate(Prefabs prefabs, IChatItemsClickHandler handler);

		public bool HasThis(IAttachId attachIdToSelect, out float y)
		{
			y = 0;
			return false;
		}
	}

	class TextMessageAsUnion : SingleMessageAsUnion<TextMessage, vim.Marker.TextComment, MarkerChatTextElement>
	{
		public TextMessageAsUnion(TextMessage msg) : base(msg)
		{
		}

		public override MarkerChatTextElement InnerCreate(Prefabs prefabs, IChatItemsClickHandler handler)
		{
			var textElem = Instantiate(prefabs.textPrefab);
			textElem.Refresh(msg.cmnt);
			return textElem;
		}
	}

	class TextMessage : BaseMessage<vim.Marker.TextComment>
	{
		public TextMessage(vim.Marker marker, vim.Marker.TextComment cmnt) : base(marker, cmnt)
		{
		}

		public override bool IsMatchesTypes(MarkerChatFilterContext.TypeFilterFlags typeFlags)
		{
			return (typeFlags & MarkerChatFilterContext.TypeFilterFlags.UserComments) != 0;
		}

		public override bool IsMatchesStringFilter(Regex wildcardRegex)
		{
			return wildcardRegex.IsMatch(cmnt.Text ?? "");
		}

		public override void GetAttachElemOrSingleObj(out ICanBeAddedTo_MarkerAttachmentsElement attachElem, out IMessagesUnion union)
		{
			union = new TextMessageAsUnion(this);
			attachElem = null;
		}

		public override IAttachmentViewerCaller TryGetEmbeddedViewerCaller()
		{
			return null;
		}
	}

	class MarkupMessageAsUnion : SingleMessageAsUnion<MarkupMessage, vim.Marker.MarkupsComment, MarkerChatMarkupElement>
	{
		public MarkupMessageAsUnion(MarkupMessage msg) : base(msg)
		{
		}
		public override MarkerChatMarkupElement InnerCreate(Prefabs prefabs, IChatItemsClickHandler handler)
		{
			var markupCmnt = msg.cmnt;
			var allComments = msg.marker.notNullComments();
			// isFirst is true when this markup is the marker's first non-null comment.
			bool isFirst = allComments.Count > 0 && allComments[0].GUID == markupCmnt.GUID;
			var markupElem = Instantiate(prefabs.markupPrefab);
			Action handleClick = () => { handler.HandleClick(markupCmnt); };
			markupElem.Refresh(msg.marker, markupCmnt, isFirst, handleClick);
			return markupElem;
		}
	}

	class MarkupMessage : BaseMessage<vim.Marker.MarkupsComment>
	{
		public MarkupMessage(vim.Marker issue, vim.Marker.MarkupsComment cmnt) : base(issue, cmnt)
		{
		}

		public override bool IsMatchesTypes(MarkerChatFilterContext.TypeFilterFlags typeFlags)
		{
			return (typeFlags & MarkerChatFilterContext.TypeFilterFlags.MarkupChanges) != 0;
		}

		public override bool IsMatchesStringFilter(Regex wildcardRegex)
		{
			// Matches the filter against the fixed markup changed and markup created texts, not
			// against comment content.
			return wildcardRegex.IsMatch(aux.UserText.MarkupChanged) || wildcardRegex.IsMatch(aux.UserText.MarkupCreated);
		}

		public override void GetAttachElemOrSingleObj(out ICanBeAddedTo_MarkerAttachmentsElement attachElem, out IMessagesUnion union)
		{
			union = new MarkupMessageAsUnion(this);
			attachElem = null;
		}

		public override IAttachmentViewerCaller TryGetEmbeddedViewerCaller() { return null; }
	}

	class DiffTextMessageAsUnion : SingleMessageAsUnion<DiffTextMessage, vim.Marker.DiffComment, MarkerChatTextElement>
	{
		public DiffTextMessageAsUnion(DiffTextMessage msg) : base(msg)
		{
		}
		public override MarkerChatTextElement InnerCreate(Prefabs prefabs, IChatItemsClickHandler handler)
		{
			var textElem = Instantiate(prefabs.textPrefab);
			textElem.Refresh(msg.cmnt);
			return textElem;
		}
	}

	class DiffTextMessage : BaseMessage<vim.Marker.DiffComment>
	{
		public DiffTextMessage(vim.Marker issue, vim.Marker.DiffComment cmnt) : base(issue, cmnt)
		{
		}

		public override bool IsMatchesTypes(MarkerChatFilterContext.TypeFilterFlags typeFlags)
		{
			return (typeFlags & MarkerChatFilterContext.TypeFilterFlags.FieldChanges) != 0;
		}

		public override bool IsMatchesStringFilter(Regex wildcardRegex)
		{
			return wildcardRegex.IsMatch(DiffCommentExtension.GetText(cmnt)??"");
		}

		public override void GetAttachElemOrSingleObj(out ICanBeAddedTo_MarkerAttachmentsElement attachElem, out IMessagesUnion union)
		{
			attachElem = null;
			union = new DiffTextMessageAsUnion(this);
		}

		public override IAttachmentViewerCaller TryGetEmbeddedViewerCaller() { return null; }
	}
	
	/// <summary>
	/// One instance exists per CDE link added by a diff comment, so several instances can share one
	/// diff. These instances join attachment blocks.
	/// </summary>
	class CdeAttachDiffMessage : BaseMessage<vim.Marker.DiffComment>, ICanBeAddedTo_MarkerAttachmentsElement
	{
		vim.Marker.CDELink vimCdeLink;
		public CdeAttachDiffMessage(vim.Marker issue, vim.Marker.DiffComment cmnt, vim.Marker.CDELink cdeLink) : base(issue, cmnt)
		{
			vimCdeLink = cdeLink;
		}

		public override bool IsMatchesTypes(MarkerChatFilterContext.TypeFilterFlags typeFlags)
		{
			return (typeFlags & MarkerChatFilterContext.TypeFilterFlags.Attachments) != 0;
		}

		public override bool IsMatchesStringFilter(Regex wildcardRegex)
		{
			return wildcardRegex.IsMatch(vimCdeLink.Name ?? "") || wildcardRegex.IsMatch(vimCdeLink.Provider ?? "");
		}
		
		public override void GetAttachElemOrSingleObj(out ICanBeAddedTo_MarkerAttachmentsElement attachElem, out IMessagesUnion union)
		{
			attachElem = this;
			union = null;
		}

		vim.Marker.Comment ICanBeAddedTo_MarkerAttachmentsElement.Comment => cmnt;

		void ICanBeAddedTo_MarkerAttachmentsElement.CreateIn(IMarkerAttachmentsElement attaches)
		{
			attaches.AddCdeFileElement(cmnt, vimCdeLink);
		}

		/// <summary>
		/// If the link resolves to a connected sheet, that sheet's viewer is used. Otherwise a
		/// viewer is sought from the embedded type of the link name and a file created by the
		/// link's provider. A found viewer is wrapped in an adapter, and the method returns null
		/// when none is found.
		/// </summary>
		public override IAttachmentViewerCaller TryGetEmbeddedViewerCaller()
		{
			IViewerCaller viewingSheetCaller = null;
			
			CdeFileLink? clink = CdeHelper.CreateCdeLink(vimCdeLink);
			Nullable<NN<ralveto.Project.Sheet>> ss = default;
			if (clink.HasValue)
			{
				ss = GeneralHelper.CreateNN<ralveto.Project.Sheet>(SheetsHelper.GetConnectedSheet(clink.Value));
			}
			if (ss.HasValue)
			{
				viewingSheetCaller = CdeHelper.GetSheetViewerCaller(ss.Value, new RevisionItemStruct()).nn;
			}
			else
			{
				var embType = CdeHelper.IsEmbeddedType(vimCdeLink.Name);
				var cdeViewableFile = CdeFileGetter();
				viewingSheetCaller = CdeHelper.TryGetCdeViewerCaller(embType, cdeViewableFile);
			}

			if (viewingSheetCaller != null)
			{
				return new CdeAttachmentViewerCallerAdapter(cmnt, vimCdeLink, viewingSheetCaller);
			}
			return null;
		}

		/// <summary>
		/// Returns null when the link has no recognised provider.
		/// </summary>
		private ICdeFile CdeFileGetter()
		{
			var cdeProvider = CdeHelper.GetCdeType(vimCdeLink);
			if (cdeProvider != null)
			{
				return cdeProvider.TryCreateFile(vimCdeLink);
			}
			return null;
		}
	}

	class AttachmentMessage : BaseMessage<vim.Marker.AttachmentComment>, ICanBeAddedTo_MarkerAttachmentsElement
	{
		public AttachmentMessage(vim.Marker issue, vim.Marker.AttachmentComment cmnt) : base(issue, cmnt)
		{
		}

		public override bool IsMatchesTypes(MarkerChatFilterContext.TypeFilterFlags typeFlags)
		{
			return (typeFlags & MarkerChatFilterContext.TypeFilterFlags.Attachments) != 0;
		}

		public override bool IsMatchesStringFilter(Regex wildcardRegex)
		{
			return wildcardRegex.IsMatch(cmnt.Filename ?? "");
		}

		vim.Marker.Comment ICanBeAddedTo_MarkerAttachmentsElement.Comment => cmnt;

		void ICanBeAddedTo_MarkerAttachmentsElement.CreateIn(IMarkerAttachmentsElement attaches)
		{
			// An attachment whose type matches a supported image MIME type becomes an image
			// element. Anything else becomes a file element.
			if (SerializedDataHolder.SupportedImageFiles.Exists(sp => MarkersHelper.IsTypeOf(cmnt, sp.mimeType)))
			{
				attaches.AddImageElement(marker, cmnt);
			}
			else
			{
				attaches.AddFileElement(cmnt);
			}
		}

		public override void GetAttachElemOrSingleObj(out ICanBeAddedTo_MarkerAttachmentsElement attachElem, out IMessagesUnion union)
		{
			attachElem = this;
			union = null;
		}

		public override IAttachmentViewerCaller TryGetEmbeddedViewerCaller()
		{
			var attachOpt = MarkerAttach.TryCreate(marker, cmnt);
			if (attachOpt.HasValue)
			{
				return EmbeddedAttachmentsFactory.TryGetAttachment(attachOpt.Value);
			}
			return null;
		}
	}


	/// <summary>
	/// attaches[0] supplies the block's common data and is compared in TryMerge, so the list must
	/// be non-empty. GetMessages builds a block only after adding at least one item.
	/// </summary>
	class AttachmentsUnion : IMessagesUnion
	{
		List<ICanBeAddedTo_MarkerAttachmentsElement> attaches;
		MarkerAttachmentsElement uiElement;

		public AttachmentsUnion(List<ICanBeAddedTo_MarkerAttachmentsElement> attaches)
		{
			this.attaches = attaches;
		}

		bool IMessagesUnion.IsCreated => uiElement != null;

		iChatElement IMessagesUnion.Create(Prefabs prefabs, IChatItemsClickHandler clickHandler)
		{
			if (uiElement == null)
			{
				uiElement = Instantiate(prefabs.attachmentPrefab);

				uiElement.OnAttachClicked += (data) => { clickHandler.HandleClick(data); };
				uiElement.OnCdeAttachClicked += (diff, link) => { clickHandler.HandleClick(diff, link); };

				uiElement.RefreshCommonData(attaches[0].Comment);
				foreach (var a in attaches)
				{
					a.CreateIn(uiElement);
				}
			}
			else
			{
				Debug.LogError("Exception chat msg exists");
			}
			return uiElement;
		}

		IEnumerable<Guid> IMessagesUnion.GetGuids()
		{
			foreach (var m in attaches)
			{
				var cmnt = m.Comment;
				yield return cmnt.GUID;
			}
		}

		/// <summary>
		/// Compares the first comment of each block. If date and reporter match, the new
		/// attachments are appended. If the element already exists, they are built into it and the
		/// growth in height is reported. Otherwise only the data list grows. A mismatch returns
		/// false and leaves both blocks unchanged.
		/// </summary>
		public bool TryMerge(AttachmentsUnion newAttachments, Prefabs prefabs, out float deltaHeight)
		{
			deltaHeight = 0f;
			var lastCmnt = attaches[0].Comment;
			var newCmnt = newAttachments.attaches[0].Comment;
			if (MessagesByDateAndReporter.Compare(lastCmnt, newCmnt) == 0)
			{
				if (uiElement != null)
				{
					var initialHeight = uiElement.mContainer.rect.height;
					foreach (var a in newAttachments.attaches)
					{
						attaches.Add(a);
						a.CreateIn(uiElement);
					}
					deltaHeight = uiElement.mContainer.rect.height - initialHeight;
				}
				else
				{
					attaches.AddRange(newAttachments.attaches);
				}
				return true;
			}
			return false;
		}

		bool IMessagesUnion.HasThis(IAttachId attachIdToSelect, out float y)
		{
			if (uiElement != null)
			{
				return uiElement.HasThis(attachIdToSelect, out y);
			}
			y = 0;
			return false;
		}
	}

	class CdeAttachmentViewerCallerAdapter : IAttachmentViewerCaller, IViewerCaller
	{

		readonly vim.Marker.DiffComment diff;
		readonly vim.Marker.CDELink cdeLink;
		readonly IViewerCaller viewerCaller;


		public CdeAttachmentViewerCallerAdapter(vim.Marker.DiffComment cmnt, vim.Marker.CDELink cdeLink, IViewerCaller viewerCaller)
		{
			this.diff = cmnt;
			this.cdeLink = cdeLink;
			this.viewerCaller = viewerCaller;
		}

		bool IAttachmentViewerCaller.CheckIsThis(vim.Marker.AttachmentComment attach)
		{
			return false;
		}

		bool IAttachmentViewerCaller.CheckIsThis(vim.Marker.DiffComment diff, vim.Marker.CDELink cdeLink)
		{
			// Matches only a diff with the same GUID and an equal link. CheckIsThis for plain
			// attachments always returns false.
			return diff != null 
			       && cdeLink != null 
			       && (diff.GUID == this.diff.GUID) 
			       && ralveto.Project.CDELink.IsEquals(this.cdeLink, cdeLink);
		}

		void IViewerCaller.ShowIn(IEmbeddedViewer viewer)
		{
			viewerCaller.ShowIn(viewer);
		}
	}

	/// <summary>
	/// Handed to the filter service. FireComments raises OnCommentsSending on every send with the
	/// outgoing comments.
	/// </summary>
	public class FilterConnection : MarkerChatFilterService.IConnection
	{
		public event Action<vim.Marker, List<vim.Marker.Comment>> OnCommentsSending;

		public GUIMarkerChatFilters filterView { get; }

		public FilterConnection(GUIMarkerChatFilters filterView)
		{
			this.filterView = filterView;
		}

		public void FireComments(vim.Marker marker, List<vim.Marker.Comment> cmnts)
		{
			OnCommentsSending?.Invoke(marker, cmnts);
		}
	}

	public class PastedTextureData
	{
		public MarkerComponent marker { get; private set; }
		public ITextureObject texture { get; private set; }
		public PastedTextureData(MarkerComponent marker, aux.ITextureObject texture)
		{
			this.marker = marker;
			this.texture = texture;
		}
	}

	interface IMessage : IFiltarableMessage, IHasEmbeddedViewer
	{
		void GetAttachElemOrSingleObj(out ICanBeAddedTo_MarkerAttachmentsElement attachElem, out IMessagesUnion union);
	}

	public interface IFiltarableMessage
	{
		vim.Marker.Comment cmnt { get; }
		bool IsMatchesTypes(MarkerChatFilterContext.TypeFilterFlags typeFlags);
		bool IsMatchesStringFilter(Regex wildcardRegex);
	}

	public interface IHasEmbeddedViewer
	{
		IAttachmentViewerCaller TryGetEmbeddedViewerCaller();
	}


	/// <summary>
	/// Opens the attachment in a viewer when AttachmentsContainer accepts it, and otherwise passes
	/// it to the loading popup. Does nothing without a comment.
	/// </summary>
	public static void ShowAttachmentInEmbeddedOrExternalViewer(MarkerAttach data, IState exitState)
	{
		if (data.comment != null)
		{
			IItemsContainer container = AttachmentsContainer.CreateIfValid(data.marker, data.comment);
			if (container != null)
			{
				Controller.Instance.Show(container, exitState);
			}
			else
			{
				LoadingPopupController.Instance.Load(data);
			}
		}
	}

	public static void ShowCdeAttachmentInEmbeddedOrExternalViewer(CdeAttachClick data, IState exitState)
	{
		if ((data.diff != null) && (data.cdeLink != null))
		{
			IItemsContainer container = AttachmentsContainer.CreateIfValid(data.marker, data.diff, data.cdeLink);
			if (container != null)
			{
				Controller.Instance.Show(container, exitState);
			}
			else
			{
				LoadingPopupController.Instance.Load(data.cdeLink);
			}
		}
	}

	/// <summary>
	/// Exposes the Convert results through narrower public interfaces.
	/// </summary>
	public static IEnumerable<IHasEmbeddedViewer> Convert2CallerHolder(vim.Marker marker, vim.Marker.Comment cmnt)
	{
		return Convert(marker, cmnt);
	}

	public static IEnumerable<IFiltarableMessage> Convert2IFiltarableMessages(vim.Marker marker, vim.Marker.Comment cmnt)
	{
		return Convert(marker, cmnt);
	}

	/// <summary>
	/// Each comment is matched against the types in sequence, and the first match wins. A diff with
	/// the CDELinks flag yields one message per added link; removed links yield nothing. Any other
	/// field flag adds a DiffTextMessage. For example, a diff that adds 2 links and changes another
	/// field yields 3 messages. An unknown type logs an error and yields nothing.
	/// </summary>
	static IEnumerable<IMessage> Convert(vim.Marker marker, vim.Marker.Comment cmnt)
	{
		//order: is important!
		var textCmnt = cmnt as vim.Marker.TextComment;
		if (textCmnt != null)
		{
			yield return new TextMessage(marker, textCmnt);
			yield break;
		}

		var markupCmnt = cmnt as vim.Marker.MarkupsComment;
		if (markupCmnt != null)
		{
			yield return new MarkupMessage(marker, markupCmnt);
			yield break;
		}

		var diffCmnt = cmnt as vim.Marker.DiffComment;
		if (diffCmnt != null)
		{
			const vim.Marker.Field Attach_CdeFlag = vim.Marker.Field.CDELinks;
			if ((diffCmnt.Fields & Attach_CdeFlag) != 0)
			{
				List<vim.Marker.CDELink> removedLinks = null;
				List<vim.Marker.CDELink> addedLinks = null;
                vim.Marker.CDELinks.Diff(diffCmnt.Prev.cde_links, diffCmnt.New.cde_links, out removedLinks, out addedLinks);
				if (addedLinks != null && addedLinks.Any())
                {
					for (int i = 0; i < addedLinks.Count; i++)
					{
						yield return new CdeAttachDiffMessage(marker, diffCmnt, addedLinks[i]);
					}
                }
			}

			if ((diffCmnt.Fields & ~Attach_CdeFlag) != 0)
			{
				yield return new DiffTextMessage(marker, diffCmnt);
			}
			yield break;
		}
		
		
		var attachCmnt = cmnt as vim.Marker.AttachmentComment;
		if (attachCmnt != null)
		{
			yield return new AttachmentMessage(marker, attachCmnt);
			yield break;
		}

		UnityEngine.Debug.LogError("Exception: unknown message type: " + cmnt?.GetType());
	}
}
