/*
 * Draws one issue row: id and number, assignee, title, priority colours, status, an origin icon,
 * an optional stamp badge and an unread-comment badge, all read from the MarkerComponent given to
 * SetIssue. SetIssue must run before any click, because the click handlers read the stored issue.
 * A single click builds a SetViewFromMarkerData that overrides the marker with the issue's
 * selected data and asks Markers2 to lock the view and fly the camera, with blocking UI. A double
 * click passes the selected data to SwitchbackHelper instead. The close button raises OnClose, and
 * its label shows how many selection names the issue holds.
 */
using ui5;
using UnityEngine;
using UnityEngine.UI;
using vim;
using System;
using ui6;
using Vector2 = UnityEngine.Vector2;

namespace ui.screens.modes.SelectedByIssue
{
	public class IssueElement : MonoBehaviour
	{

		[SerializeField] private Text ID;
		[SerializeField] private Text IDnumber;
		[SerializeField] private Text assignee;
		[SerializeField] private Text description;
		[SerializeField] private Image priorityBackground;
		[SerializeField] private RawImage priorityIcon;
		[SerializeField] private IssueObjectElementStatus statusElement;
		[SerializeField] private TextButton5 closeButton;
		[SerializeField] private GameObject fromClashIcon;
		[SerializeField] private GameObject from2dIcon;
		[SerializeField] private GameObject from3dIcon;
		[SerializeField] private GameObject fromBCFIcon;

		[Header("Notifications")]
		[SerializeField] private Text notificationsCount;
		[SerializeField] private Image notificationsBackground;
		[SerializeField] private GameObject notificationObject;
		
		[Header("Stamp")]
		[SerializeField] private Image stampBack;
		[SerializeField] private Text stampText;
		[SerializeField] private DoubleClickButton doubleClickButton;

		private MarkerComponent issue;
		/// <summary>
		/// With a stamp the description moves right by 32 and narrows from 226 to 194, so its right
		/// edge stays at 226 (0 + 226 = 32 + 194).
		/// </summary>
		private const float textOffsetWithStamp = 32;
		private const float textSizeNormal = 226;
		private const float textSizeWithStamp = 194;

		public event Action OnClose;

		private void Awake()
		{
			// The row does not remove itself; whoever subscribes to OnClose decides what closing
			// means.
			closeButton.onClick.AddListener(()=>{ OnClose?.Invoke(); });
			doubleClickButton.onClick.AddListener(HandleClick);
			doubleClickButton.onDoubleClick.AddListener(HandleDoubleClick);
		}

		private void HandleDoubleClick() 
		{
			SwitchbackHelper.SwitchbackIssue(issue.selectedData, null, true);
		}

		private void HandleClick()
		{
			Markers2.SetViewFromMarkerData setViewData = new Markers2.SetViewFromMarkerData
			{
			    overrideWithThis = issue.selectedData,
			    viewOptions = Markers2.ApplyIssueView.ViewByLockAndCameraFly()
			};
			aux.Singleton<Markers2>.Instance.RequestSetViewFromMarker_WithBlockerUI(setViewData, issue, null, null);
		}

		public void SetIssue(MarkerComponent issue)
		{
			this.issue = issue;
			var marker = issue.data; //объект маркер от которого кликнули
			var selectedIssue = issue.selectedData; //или селекшен 
			string localId, localNumber;
			MarkersHelper.GetIssueIdAndNumber(marker,out localId, out localNumber);
			ID.text = localId;
			IDnumber.text = localNumber;

			RefreshFromIcon(issue);
			RefreshStampState(issue);
			// The badge is shown only when comment notifications exist, but the count text is
			// written in both cases.
			RefreshNotifications(has: MarkersHelper.HasCommentNotifications(issue.data), count: issue.data.UnreadComments);
			assignee.text = MarkersHelper.GetUserName(marker.Assigned);
			description.text = MarkersHelper.notNullTitle(marker);
			SetPriority(marker.Priority);
			statusElement.SetStatus(marker.Status);
			// Yields an empty label when selectionNames or its Items is null; three items give
			// "3".
			closeButton.text = selectedIssue.selectionNames?.Items?.Count.ToString() ?? "";
		}

		void RefreshStampState(MarkerComponent issue)
		{
			bool isStamp = StampsHelper.IsStamp(issue.data);
			stampBack.gameObject.SetActive(isStamp);
			if(isStamp)
			{
				var stampColor = StampsHelper.GetStampColor(issue.data);
				stampBack.color = stampColor;
				stampText.color = stampColor;
				string stampABR = StampsHelper.GetABR(issue.data);
				stampText.text = stampABR;

				// The badge font size and font depend on the abbreviation's length, so longer
				// abbreviations can still fit the fixed badge.
				var fontSizeAndFont = MarkersHelper.GetStampFontSizeAndFont(stampABR.Length);
				int fontSize = fontSizeAndFont.Item1;
				Font font = fontSizeAndFont.Item2;

				stampText.fontSize = fontSize;
				stampText.font = font;
				
			}
			// Runs for stamp and non-stamp issues alike, so a reused row drops the stamp offset
			// when it shows an issue without a stamp.
			RefreshDescriptionElement(isStamp);
		}

		void RefreshDescriptionElement(bool isStampActive)
		{			
			float deltaSize = textSizeNormal;
			float offset = 0f;

			if(isStampActive)
			{
				offset = textOffsetWithStamp;
				deltaSize = textSizeWithStamp;
			}

			description.rectTransform.anchoredPosition = new Vector2(offset, description.rectTransform.anchoredPosition.y);
			description.rectTransform.sizeDelta = new Vector2(deltaSize, description.rectTransform.sizeDelta.y);
		}

		void RefreshNotifications(bool has, int count)
		{
			notificationObject.SetActive(has);
			notificationsCount.text = $"{count}";
			notificationsBackground.color = ColorsDef.notificationGreen;
		}

		/// <summary>
		/// At most one origin icon stays active; for any type other than these four, all are
		/// hidden.
		/// </summary>
		void RefreshFromIcon(MarkerComponent issue)
		{
			IssueTypeIdentification iti = MarkersHelper.GetIdentificationType(issue.data);
			fromClashIcon.SetActive(iti == IssueTypeIdentification.CLASH);
			fromBCFIcon.SetActive(iti == IssueTypeIdentification.BCF);
			from2dIcon.SetActive(iti == IssueTypeIdentification.TWO_D);
			from3dIcon.SetActive(iti == IssueTypeIdentification.THREE_D);
		}

		void SetPriority(vim.Marker.PriorityEnum priority)
		{
			// Each priority maps to an icon texture, an icon tint and a background colour from the
			// shared priorities table.
			var priorityData = MarkersHelper.priorities[priority];
			priorityIcon.texture = priorityData.texture;
			priorityIcon.color = priorityData.textureColor;
			priorityBackground.color = priorityData.backgroundColor;
		}
	}
}
