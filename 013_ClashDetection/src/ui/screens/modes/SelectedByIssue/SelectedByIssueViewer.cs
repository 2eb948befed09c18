/*
 * Canvas-side view of the selected-by-issue mode, holding the widgets and prefabs that the
 * controller works with and raising exit, properties-button and per-frame tick events. SetIsActive
 * toggles the canvas and the list builder together. The per-frame OnTick is raised only while the
 * mode is active, so the controller's Tick never runs on a hidden screen. Layout width and the
 * toggle column depend on whether the app runs as a tablet.
 */
using System;
using aux;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using static ralveto.Project;
using vim;
using static vim.Marker;
using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;

namespace ui.screens.modes.SelectedByIssue
{
	public class SelectedByIssueViewer : MonoBehaviour
	{
		public event Action OnRequestExit;
		public event Action OnPropertiesBtnClicked;
		public event Action OnTick;

		public const int TopToolbarHeight = 48;
		/// <summary>
		/// Read from the tablet flag each time: 316 on tablet, 284 otherwise; Awake applies it to
		/// the main layout once.
		/// </summary>
		public static int ObjectListWidth => GlobalObservers.Is_Tablet.Value ? 316 : 284;

		[SerializeField] private Canvas canvas;
		[SerializeField] private Button backBtn;
		[SerializeField] private Button propertiesBtn;
		[SerializeField] private ToggleButton6 propBtnStyle;
		[SerializeField] private Text absentText;
		[SerializeField] private IssueElement issueElement;
		[SerializeField] private RectTransform mainLayoutRT;
		public InputField SearchInputField;
		public IssueObjectElement elementPrefab;
		public IssueObjectToggleElement togglePrefab;
		public CustomHeightListBuilder5 listBuilder;
		public ScrollRect toggleScrollRect;

		public bool IsActive { get; private set; }
		public bool IsPropertiesActive;
		[SerializeField] private Color absentLabelColor;

		private void Awake()
		{
			issueElement.OnClose += RequestExitFromMode;
			backBtn.onClick.AddListener(RequestExitFromMode);
			// The toggle column exists only in the tablet layout.
			toggleScrollRect.gameObject.SetActive(GlobalObservers.Is_Tablet.Value);
			propertiesBtn.onClick.AddListener(() => { OnPropertiesBtnClicked?.Invoke(); });
			mainLayoutRT.sizeDelta = new Vector2(ObjectListWidth, mainLayoutRT.sizeDelta.y);
		}

		private void Update()
		{
			if (IsActive)
			{
				OnTick?.Invoke();
			}
		}

		private void RequestExitFromMode()
		{
			OnRequestExit?.Invoke();
		}

		/// <summary>
		/// Marks the list builder dirty so it rebuilds with the new active state.
		/// </summary>
		public void SetIsActive(bool value)
		{
			canvas.enabled = value;
			IsActive = value;
			listBuilder.IsActive = value;
			listBuilder.SetDirty();
		}

		public void SetPropertiesIsShowed(bool value)
		{
			IsPropertiesActive = value;
			propBtnStyle.SetState(value);
		}

		/// <summary>
		/// With absCount 3 and count 10, the result is a "3" in the absent color followed by the
		/// localized label formatted with 10. With no absent rows the text is empty.
		/// </summary>
		public void SetAbsentText(int absCount, int count)
		{
			string result;
			if (absCount > 0)
			{
				string c = UnityEngine.ColorUtility.ToHtmlStringRGB(absentLabelColor);
				result = String.Format("<color=#{0}>{1}</color>", c, absCount) + String.Format(UserText.SelectedByIssue_AbsentLabel, count);
			}
			else
			{
				result = String.Empty;
			}

			absentText.text = result;
		}

		public void SetIssue(MarkerComponent issue)
		{
			issueElement.SetIssue(issue);
		}
	}
}
