/*
 * A popup listing spelling suggestions for one word plus a single action to add the word to the
 * dictionary or remove it. Show stores the word, callbacks and anchor point, makes the popup
 * visible and subscribes a one-shot observer that passes the chosen word, or null, to the
 * finalizer when the popup hides. Visibility changes only set a repaint flag, and Update does at
 * most one layout per frame, sizing the panel from the list and action title and placing it below
 * or above the anchor within the screen. The nested Controller exposes visibility to the input
 * system, takes all input while the popup is visible and hides it on Escape.
 */
using System;
using System.Collections.Generic;
using aux;
using UnityEngine;
using UnityEngine.UI;
using ui.common;
using ui5;
using input2;

public sealed class SuggesionContextMenu : MonoBehaviour
{
	public sealed class Controller : IToggleConsumer
	{
		public static Controller Instance { get { return LSingleton<Controller>.Instance; } }
		public Controller()
		{
			InitHotkeys();
		}
		~Controller()
		{
		}
		List<TriggerData> triggers;

		public bool IsViewVisible
		{
			get
			{
				// False when no popup exists in the scene; the setter ignores assignments then.
				return Singleton<SuggesionContextMenu>.IsInstantiated() && SuggesionContextMenu.Instance.IsVisible;
			}
			set
			{
				if (Singleton<SuggesionContextMenu>.IsInstantiated())
				{
					SuggesionContextMenu.Instance.IsVisible = value;
				}
			}
		}
		bool IToggleConsumer.IsActive { get { return IsViewVisible; } }

		void IConsumer.Consume(IReusableData inputData)
		{
			Strategy.Consume(inputData, triggers);
			// After the triggers run all input is marked consumed, so nothing else receives keys
			// while the popup is active.
			inputData.ConsumeAllData();
		}
		void IConsumer.Fill(Input2Log log)
		{
			log.Add("Suggesion popup");
			TriggerData.Fill(log, triggers, true);
		}
		void InitHotkeys()
		{
			var self = this;
			self.triggers = new List<TriggerData>
			{
				new TriggerData("Hide menu", () =>
				{
					IsViewVisible = false;
				}, new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter))
			};
		}
	}
	[Header("Common")]
	[SerializeField]
	Area panel;
	[SerializeField]
	Area extraMenuGroup;
	[SerializeField]
	Element borderElement;
	[SerializeField]
	Element actionElement;
	[Header("Suggesion")]
	[SerializeField]
	NamedRadioGroup suggesionGroup;

	bool _isVisible;
	public bool IsVisible
	{
		get { return _isVisible; }
		set
		{
			if (_isVisible == value)
			{
				return;
			}
			_isVisible = value;
			VisibleProp.Value = _isVisible;
			IsVisibleChanged?.Invoke();
			FireRepaintRequest();
		}
	}
	public event Action IsVisibleChanged;

	float gap = 15f;
	void FireRepaintRequest()
	{
		_doesNeedRepaint = true;
	}
	bool _doesNeedRepaint;
	void Repaint()
	{
		holder.enabled = IsVisible;

		// The title follows wordIsCorrect the same way the click handler picks removeAction or
		// addAction.
		var str = wordIsCorrect ?
			string.Format(UserText.GetLocalizedString("Remove '{0}' from dictionary"), word) :
			string.Format(UserText.GetLocalizedString("Add '{0}' to dictionary"), word);
		actionElement.Title = str;

		var size = EstimateMenuSize(suggesionGroup, str);
		// The border is shown only when the content is taller than 44 units.
		borderElement.enabled = size.y > 44f;
		var allowableScreenPosition = AdoptScreenPosition(initialPosition, size);
		var estimatedSizeAndPosition = new Rect(allowableScreenPosition, size);
		panel.setPositionAndSize(estimatedSizeAndPosition);
		// A hidden popup resets its list view instead of refreshing it.
		if (IsVisible)
			suggesionGroup.FireRefreshRequest();
		else
			suggesionGroup.ResetView();
	}
	string newWord;
	Action addAction;
	Action removeAction;
	Action<string> finilizer;
	string word;
	bool wordIsCorrect;
	Vector2 initialPosition;
	static IReadOnlyList<INamed> GenerateSuggesionList(ICollection<string> suggesions)
	{
		var result = new List<INamed>();
		if (suggesions == null || suggesions.Count == 0)
		{
			return result;
		}
		foreach (var suggesion in suggesions)
		{
			var w = new SuggesionWrapper(suggesion);
			result.Add(w);
		}
		return result;
	}
	class SuggesionWrapper : INamed, IEquatable<INamed>
	{
		public string Title { get; }
		public SuggesionWrapper(string title)
		{
			Title = title;
		}
		public bool Equals(INamed other)
		{
			// Reference equality keeps identical suggestion strings apart as distinct items.
			return ReferenceEquals(this, other);
		}
	}

	public static SuggesionContextMenu Instance { get { return Singleton<SuggesionContextMenu>.Instance; } }

	void Awake()
	{
		holder = GetComponent<Area>();
	}
	EventedProperty<bool> VisibleProp = new EventedProperty<bool>();
	void Start()
	{
		VisibleProp.Value = IsVisible;
		iGUIHelper.RegisterIGUIMsg(VisibleProp);

		suggesionGroup.OnItemWasClicked += item =>
		{
			var suggesionWrapper = item as SuggesionWrapper;
			if (suggesionWrapper != null)
			{
				// An item that is not a suggestion leaves newWord as Show set it, null, so the
				// finalizer receives null.
				newWord = suggesionWrapper.Title;
			}
			IsVisible = false;
		};

		actionElement.clickCallback += () =>
		{
			// Hiding runs the finalizer before the add or remove action, so the caller gets the
			// original word before the dictionary changes.
			newWord = word;
			IsVisible = false;
			if (wordIsCorrect)
			{
				removeAction?.Invoke();
			}
			else
			{
				addAction?.Invoke();
			}
		};

		suggesionGroup.Holder.OnExternalClick += () =>
		{
			// A click outside closes the popup; unless an item was chosen, the finalizer receives
			// null.
			IsVisible = false;
		};
		FireRepaintRequest();
	}

	void Update()
	{
		if (_doesNeedRepaint)
		{
			Repaint();
			_doesNeedRepaint = false;
		}
	}

	Area holder;
	public void Show(Vector2 initialPosition, float lineHight, string word, bool isCorrect, ICollection<string> suggesions, Action addAction, Action removeAction, Action<string> finilizer)
	{
		this.word = word;
		// Half the line height plus 3, so a 20-unit line puts the popup 13 units from the anchor.
		gap = lineHight * 0.5f + 3;
		wordIsCorrect = isCorrect;
		var models = GenerateSuggesionList(suggesions);
		suggesionGroup.Models = models;
		newWord = null;
		this.addAction = addAction;
		this.removeAction = removeAction;
		this.initialPosition = initialPosition;
		// Showing again while already visible keeps the earlier observer attached, so both
		// finalizers receive the same result on the next hide.
		IsVisible = true;
		Action visibilityObserver = null;
		visibilityObserver = () =>
		{
			if (!IsVisible)
			{
				finilizer?.Invoke(newWord);
				// The observer removes itself, so each Show's finalizer runs at most once.
				IsVisibleChanged -= visibilityObserver;
			}
		};
		IsVisibleChanged += visibilityObserver;

		FireRepaintRequest();
	}

	Vector2 AdoptScreenPosition(Vector2 initialPosition, Vector2 size)
	{
		var position = initialPosition;
		position.y += gap;
		var estimatedRect = new Rect(position, size);
		if (estimatedRect.xMax > aux.UnityHelpers.ui3ScreenWidth)
		{
			// Only the right edge is clamped to the screen width; the left edge is not checked.
			position.x = aux.UnityHelpers.ui3ScreenWidth - size.x;
		}
		if (estimatedRect.yMax > aux.UnityHelpers.ui3ScreenHeight ||
		    estimatedRect.Contains(initialPosition))
		{
			// When the popup would pass the screen height, or would cover the anchor, it is placed
			// above the anchor with the same gap.
			position.y = initialPosition.y - size.y - gap;
		}
		return position;
	}
	Vector2 EstimateMenuSize(NamedRadioGroup group, string actionElementTitle)
	{
		var width = group.EstimateWidth();
		width = Mathf.Max(width, actionElement.EstimateWidth(actionElementTitle));

		var height = group.EstimateHeight();
		// The 10-unit padding is added only for a non-empty list, so an empty list leaves just the
		// action group height.
		if (height > 0f)
			height += 10f;
		height += extraMenuGroup.rect.height;
		return new Vector2(width, height);
	}
}
