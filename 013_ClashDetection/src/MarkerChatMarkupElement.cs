/*
 * A chat entry for a markup change. It shows a grey italic caption saying the markup was created
 * or changed, plus a MarkerAttachImage preview of the markup. Refresh stores the comment, builds
 * and styles the caption, starts the image load, then runs RefreshCommonData to update the header
 * and delivery status. RefreshHeight measures the caption at the 256-pixel content width and adds
 * a fixed block, the status line, the date and padding.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using iGUI;
using ui.common;
using ui.text;
using vim;
using aux;
using Color = UnityEngine.Color;

public class MarkerChatMarkupElement : MonoBehaviour, iChatElement, IGotBackground
{
	[SerializeField]
	private iGUIElement container;

	[SerializeField]
	private iGUIElement mainContent;

	[SerializeField]
	private iGUIElement background;

	[SerializeField]
	private MarkerChatTopField top;

	[SerializeField]
	private MultilineField multilineText;

	[SerializeField]
	private MarkerAttachImage image;

	[SerializeField]
	private iGUILabel statusText;

	[SerializeField]
	private iGUIElement offlineBorder;

	[SerializeField]
	private StatusAnimator deliveredStatus;

	[SerializeField]
	private MarkerDateElement dateElement;

	[SerializeField]
	private Area clickArea;

	[SerializeField]
	private Area dateClickArea;

	private const float topHeight = 45f;

	private const float padding = 9f;

	public vim.Marker.Comment comment
	{
		get;
		private set;
	}

	public GUIMarkerChat.eChatElement eType => GUIMarkerChat.eChatElement.MARKUP;

	public iGUIElement mContainer => container;

	public event Action OnClick = delegate
	{
	};

	public event Action heightChanged;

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

	public void Refresh(vim.Marker marker, vim.Marker.MarkupsComment comment, bool isFirst, Action onMarkupImageClick)
	{
		this.comment = comment;
		// isFirst picks the created wording over the changed wording. Clash-sync comments get the
		// extra phrase appended after a space.
		string str = isFirst ? UserText.MarkupCreated : UserText.MarkupChanged;
		if (comment.IsClashSync)
		{
			str = str + " " + UserText.ViaClashSync;
		}
		multilineText.Value = str;
		multilineText.Style.normal.textColor = ColorsDef.FromInt(145, 145, 145);
		multilineText.Style.fontStyle = FontStyle.Italic;
		multilineText.Style.fontSize = 12;
		multilineText.margin.left = 51;
		image.Init(marker, comment);
		// Subscribers accumulate: each Refresh call adds one more handler to image.OnClick, and
		// none are removed here.
		image.OnClick += delegate
		{
			if (onMarkupImageClick != null)
			{
				onMarkupImageClick();
			}
		};
		RefreshCommonData(comment);
	}

	public void RefreshCommonData(vim.Marker.Comment comment)
	{
		top.Refresh(comment);
		RefreshStatus();
	}

	public bool IsDateVisible()
	{
		return dateElement.container.enabled;
	}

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
	/// RefreshHeight runs once after the status text is set, and again after RefershMaxHeight and
	/// the border update, so the final height reflects both. Both passes are non-silent, and each
	/// can raise heightChanged.
	/// </summary>
	private void RefreshStatus()
	{
		iGUIHelper.RefreshStatusText(statusText, !comment.isPosted);
		RefreshHeight();
		deliveredStatus.RefershMaxHeight();
		iGUIHelper.RefreshDeliveredAndOfflineBorders(comment, offlineBorder, deliveredStatus);
		RefreshHeight();
	}

	public List<vim.Marker.Comment> GetComments()
	{
		return new List<vim.Marker.Comment>
		{
			comment
		};
	}

	public DateTime Date => comment.Created;

	public GameObject gObject => base.gameObject;

	private void RefreshHeightSilent()
	{
		RefreshHeight(silent: true);
	}

	private void RefreshHeight(bool silent = false)
	{
		float height = container.rect.height;
		float val = topHeight;
		// A fixed 183 is added on top of the header whatever the content. For a caption measured
		// at 15 with no status or date, the total is 45 + 183 + 15 + 9 = 252.
		val += 183f;
		GUIContent content = new GUIContent(multilineText.Value);
		// The wrap width is 256 minus the side margins. For example, with the left margin of 51
		// set by Refresh and a right margin of 0, the width is 205.
		float height2 = multilineText.Style.CalcHeight(content, 256 - multilineText.margin.left - multilineText.margin.right);
		multilineText.setHeight(height2);
		val += height2;
		if (statusText.enabled)
		{
			val += 18f + statusText.rect.height;
		}
		if (IsDateVisible())
		{
			float height3 = dateElement.container.rect.height;
			val += height3;
			mainContent.margin = new RectOffset(0, 0, 0, (int)height3);
		}
		else
		{
			mainContent.margin = new RectOffset();
		}
		val += padding;
		if (height != val)
		{
			container.setHeight(val);
			if (!silent && this.heightChanged != null)
			{
				this.heightChanged();
			}
		}
	}

	/// <summary>
	/// Only the background, the header and the date take the colour; the image preview element is
	/// not passed the colour here.
	/// </summary>
	public void SetBackground(Color color)
	{
		background.backgroundColor = color;
		top.SetBackground(color);
		dateElement.SetBackground(color);
	}

	public Color GetBackground => background.backgroundColor;
}
