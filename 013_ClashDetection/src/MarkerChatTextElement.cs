/*
 * A chat entry that shows either one text comment or one diff comment. The two Refresh overloads
 * differ only in text source and style. A text comment uses black 13-point normal type with a
 * 12-pixel left margin. A diff comment uses grey italic 12-point type indented 51 pixels. Both
 * then call RefreshCommonData, which updates the header and delivery status. RefreshHeight sizes
 * the entry from the header, measured text, status line, date block and bottom padding.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using iGUI;
using ui.common;
using ui.text;
using vim;
using Color = UnityEngine.Color;

public class MarkerChatTextElement : MonoBehaviour, iChatElement, IGotBackground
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

	public GUIMarkerChat.eChatElement eType => GUIMarkerChat.eChatElement.TEXT;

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

	public void Refresh(vim.Marker.TextComment comment)
	{
		this.comment = comment;
		multilineText.Value = comment.Text;
		multilineText.Style.normal.textColor = ColorsDef.FromInt(0, 0, 0);
		multilineText.Style.fontStyle = FontStyle.Normal;
		multilineText.Style.fontSize = 13;
		multilineText.margin.left = 12;
		RefreshCommonData(comment);
	}

	public void Refresh(vim.Marker.DiffComment comment)
	{
		this.comment = comment;
		multilineText.Value = comment.GetText();
		multilineText.Style.normal.textColor = ColorsDef.FromInt(145, 145, 145);
		multilineText.Style.fontStyle = FontStyle.Italic;
		multilineText.Style.fontSize = 12;
		multilineText.margin.left = 51;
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
	/// RefreshHeight runs after the status text changes, and again after RefershMaxHeight and the
	/// border update, so the final height covers both. Both passes are non-silent and can each
	/// raise heightChanged.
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

	/// <summary>
	/// Example: text measured at 32, with the status hidden and no date, gives 45 + 32 + 9 = 86.
	/// CalcHeight uses 256 minus the side margins as the width, so a diff comment's 51-pixel indent
	/// can make the same string taller.
	/// </summary>
	private void RefreshHeight(bool silent = false)
	{
		float height = container.rect.height;
		float val = topHeight;
		GUIContent content = new GUIContent(multilineText.Value);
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
			// Reserves the date block's height as the bottom margin of mainContent. When the date
			// is hidden, the margin returns to zero.
			mainContent.margin = new RectOffset(0, 0, 0, (int)height3);
		}
		else
		{
			mainContent.margin = new RectOffset();
		}
		val += padding;
		// Silent calls from ShowDate and HideDate resize the container without notifying
		// listeners. The event fires only when the height differs and the call is not silent.
		if (height != val)
		{
			container.setHeight(val);
			if (!silent && this.heightChanged != null)
			{
				this.heightChanged();
			}
		}
	}

	public void SetBackground(Color color)
	{
		background.backgroundColor = color;
		top.SetBackground(color);
		dateElement.SetBackground(color);
	}

	public Color GetBackground => background.backgroundColor;
}
