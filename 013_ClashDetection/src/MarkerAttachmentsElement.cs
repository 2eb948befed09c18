/*
 * A chat entry that groups a run of attachments under one header. AddImageElement, AddFileElement
 * and AddCdeFileElement each instantiate a prefab, wire its click to the matching event and pass
 * it to AddElement. AddElement parents the child under attachContainer and recalculates the status
 * text and height. RefreshHeight sums the header, every child, the status line and the date block.
 * It raises heightChanged only when the height actually changes and the call is not silent.
 * ClearAll destroys the children and resets the height to the header.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using iGUI;
using ui.common;
using vim;
using Color = UnityEngine.Color;

public class MarkerAttachmentsElement : MonoBehaviour, iChatElement, IGotBackground, IMarkerAttachmentsElement
{
	[SerializeField]
	private iGUIElement container;

	[SerializeField]
	private iGUIElement mainContent;

	[SerializeField]
	private MarkerChatTopField top;

	[SerializeField]
	private iGUIElement attachContainer;

	[SerializeField]
	private MarkerAttachImage imagePrefab;

	[SerializeField]
	private MarkerAttachFile filePrefab;

	[SerializeField]
	private iGUILabel statusText;

	[SerializeField]
	private MarkerDateElement dateElement;

	[SerializeField]
	private List<IMarkerAttachmentElement> guiAttaches = new List<IMarkerAttachmentElement>();

	[SerializeField]
	private Area clickArea;

	[SerializeField]
	private Area dateClickArea;

	/// <summary>
	/// Header height; RefreshHeight starts from it and ClearAll resets to it.
	/// </summary>
	private const float topheight = 46f;

	private const float borders = 9f;

	public GUIMarkerChat.eChatElement eType {
		get {
			return GUIMarkerChat.eChatElement.ATTACHES;
		}
	}

	public iGUIElement mContainer {
		get {
			return container;
		}
	}

	/// <summary>
	/// Starts with an empty delegate so the click handlers in Awake can invoke it without a null
	/// check.
	/// </summary>
	public event Action OnClick = delegate
	{
	};

	public event Action heightChanged;

	public event Action<vim.Marker.AttachmentComment> OnAttachClicked;

	public event Action<vim.Marker.DiffComment, vim.Marker.CDELink> OnCdeAttachClicked;

	private void Awake()
	{
		clickArea.clickCallback += delegate
		{
			OnClick();
		};
		dateClickArea.clickCallback += delegate
		{
			OnClick();
		};
	}

	public void RefreshCommonData(vim.Marker.Comment comment)
	{
		top.Refresh(comment);
		RefreshStatus();
	}

	public GameObject gObject {
		get {
			return base.gameObject;
		}
	}

	/// <summary>
	/// Uses the creation time of the first attachment. With an empty list the index throws, so this
	/// is only meaningful after at least one Add call.
	/// </summary>
	public DateTime Date {
		get {
			return guiAttaches[0].commentData.Created;
		}
	}

	public bool IsDateVisible()
	{
		return dateElement.container.enabled;
	}

	/// <summary>
	/// The date is always re-initialised, but the height is recomputed only when the date block was
	/// hidden. That recompute is silent, so showing the date never raises heightChanged.
	/// </summary>
	public void ShowDate(DateTime date)
	{
		dateElement.Init(date);
		if (!IsDateVisible())
		{
			dateElement.container.setEnabled(enabled: true);
			RefreshHeightSilent();
		}
	}

	public void HideDate()
	{
		if (IsDateVisible())
		{
			dateElement.container.setEnabled(enabled: false);
			RefreshHeightSilent();
		}
	}

	/// <summary>
	/// Exists stops at the first child whose IsThis returns true, so localY holds that child's y.
	/// If none matches, y is whatever the last child wrote, or 0 with an empty list.
	/// </summary>
	internal bool HasThis(IAttachId attachIdToSelect, out float y)
	{
		float localY = 0f;
		bool result = guiAttaches.Exists((IMarkerAttachmentElement a) => a.IsThis(attachIdToSelect, out localY));
		y = localY;
		return result;
	}

	public List<vim.Marker.Comment> GetComments()
	{
		return guiAttaches.ConvertAll((IMarkerAttachmentElement a) => a.commentData);
	}

	public void AddCdeFileElement(vim.Marker.DiffComment diffCmnt, vim.Marker.CDELink cdeLink)
	{
		MarkerAttachFile markerAttachFile = UnityEngine.Object.Instantiate(filePrefab);
		markerAttachFile.OnClick += delegate
		{
			if (this.OnCdeAttachClicked != null)
			{
				this.OnCdeAttachClicked(diffCmnt, cdeLink);
			}
		};
		markerAttachFile.Init(new MarkerAttachFile.CdeFile(diffCmnt, cdeLink));
		AddElement(markerAttachFile);
	}

	public void AddFileElement(vim.Marker.AttachmentComment attach)
	{
		MarkerAttachFile markerAttachFile = UnityEngine.Object.Instantiate(filePrefab);
		markerAttachFile.OnClick += delegate
		{
			if (this.OnAttachClicked != null)
			{
				this.OnAttachClicked(attach);
			}
		};
		markerAttachFile.Init(new MarkerAttachFile.VimAttachmentFile(attach));
		AddElement(markerAttachFile);
	}

	public void AddImageElement(vim.Marker marker, vim.Marker.AttachmentComment attach)
	{
		MarkerAttachImage markerAttachImage = UnityEngine.Object.Instantiate(imagePrefab);
		markerAttachImage.Init(marker, attach);
		markerAttachImage.OnClick += delegate
		{
			if (this.OnAttachClicked != null)
			{
				this.OnAttachClicked(attach);
			}
		};
		AddElement(markerAttachImage);
	}

	public void SetBackground(Color color)
	{
		container.backgroundColor = color;
		top.SetBackground(color);
		foreach (IMarkerAttachmentElement guiAttach in guiAttaches)
		{
			guiAttach.SetBackground(color);
		}
		dateElement.SetBackground(color);
	}

	public Color GetBackground {
		get {
			return container.backgroundColor;
		}
	}

	/// <summary>
	/// Resets to the header height without raising heightChanged. The status text and date block
	/// stay as they are, so a later RefreshHeight adds their heights back if they are still
	/// visible.
	/// </summary>
	public void ClearAll()
	{
		foreach (IMarkerAttachmentElement guiAttach in guiAttaches)
		{
			UnityEngine.Object.Destroy(guiAttach.gObject);
		}
		guiAttaches.Clear();
		container.setHeight(topheight);
	}

	/// <summary>
	/// Unlike AddElement, this pass calls RefreshHeight non-silently, so a height change caused by
	/// RefreshCommonData is reported through heightChanged.
	/// </summary>
	private void RefreshStatus()
	{
		guiAttaches.ForEach(delegate(IMarkerAttachmentElement g)
		{
			g.RefreshStatus();
		});
		RefreshStatusText();
		RefreshHeight();
	}

	private void RefreshStatusText()
	{
		iGUIHelper.RefreshStatusText(statusText, guiAttaches.Exists((IMarkerAttachmentElement m) => !m.commentData.isPosted));
	}

	private void AddElement(IMarkerAttachmentElement attach)
	{
		GameObject gObject = attach.gObject;
		// Prefixes the name with the child's zero-padded index. For example, the third child named
		// Image becomes 002.Image, so names sort in insertion order up to 999 children.
		gObject.name = string.Format("{0:000}.{1}", guiAttaches.Count, gObject.name);
		gObject.transform.parent = attachContainer.transform;
		guiAttaches.Add(attach);
		attach.RefreshStatus();
		RefreshStatusText();
		RefreshHeightSilent();
	}

	private void RefreshHeightSilent()
	{
		RefreshHeight(silent: true);
	}

	/// <summary>
	/// Example: two children 60 tall each, with the status hidden and no date, give 46 + (60 + 8) ×
	/// 2 = 182. When the date is visible, its height is also set as the bottom margin of
	/// mainContent; when it is hidden, the margin returns to zero.
	/// </summary>
	private void RefreshHeight(bool silent = false)
	{
		float height = container.rect.height;
		float num = topheight;
		foreach (IMarkerAttachmentElement guiAttach in guiAttaches)
		{
			num += guiAttach.mContainer.rect.height + 8f;
		}
		if (statusText.enabled)
		{
			num += 18f + statusText.rect.height;
		}
		if (IsDateVisible())
		{
			float height2 = dateElement.container.rect.height;
			num += height2;
			mainContent.margin = new RectOffset(0, 0, 0, (int)height2);
		}
		else
		{
			mainContent.margin = new RectOffset();
		}
		// The float comparison is exact. An unchanged height skips both setHeight and the event,
		// so repeated refreshes do not raise heightChanged again.
		if (height != num)
		{
			container.setHeight(num);
			if (!silent && this.heightChanged != null)
			{
				this.heightChanged();
			}
		}
	}
}
