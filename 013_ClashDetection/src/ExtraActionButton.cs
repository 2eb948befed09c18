/*
 * Optional extra button placed under a message box: a null config hides the button and its top
 * line, otherwise it shows the name and action. SetPositionBellow copies the message's anchors and
 * pivot and places a strip of the serialized height directly under the message's bottom edge.
 */
using System;
using cde.messageBox;
using UnityEngine;
using UnityEngine.UI;

public class ExtraActionButton : MonoBehaviour, IExtraActionButton
{
	[SerializeField] Image topLineImage = default;
	[SerializeField] NameableButton nameableButton = default;
	[SerializeField] float height = default;

	RectTransform _rectTransform;
	RectTransform rectTransform {
		get {
			if (_rectTransform == null) {
				_rectTransform = GetComponent<RectTransform>();
			}
			return _rectTransform;
		}
	}

	public void Refresh(MessageComponent.ButtonConfig buttonConfig) {
		if (buttonConfig == null)
		{
			SetVisible(false);
			return;
		}

		nameableButton.Refresh(buttonConfig.name, buttonConfig.action);
		SetVisible(true);
	}

	public void SetVisible( bool visible ) {
		topLineImage.gameObject.SetActive(visible);
		nameableButton.gameObject.SetActive(visible);
	}

	public void UpdateColorStyle(Color? newColor) {
		topLineImage.color = newColor.HasValue ? newColor.Value : ColorsDef.invisible;
	}

	/// <summary>
	/// Example: message offsetMin (10,100), width 200, height 40 gives offsetMin (10,60) and
	/// offsetMax (210,100), a 40 high band under the message.
	/// </summary>
	public void SetPositionBellow(RectTransform msgRect) {
		rectTransform.anchorMin = msgRect.anchorMin;
		rectTransform.anchorMax = msgRect.anchorMax;
		rectTransform.pivot = msgRect.pivot;

		rectTransform.offsetMin = msgRect.offsetMin + new Vector2(0, -height);
		rectTransform.offsetMax = msgRect.offsetMin + new Vector2(msgRect.rect.width, 0);
	}
}

public class NameableButton : MonoBehaviour
{
	[SerializeField] Text textBox = default;
	[SerializeField] Button button = default;

	/// <summary>
	/// Holds only the current action; Awake wires the button once to invoke whatever is stored
	/// here.
	/// </summary>
	event Action buttonEvent = null;

	void Awake() {
		button.onClick.AddListener(() => { buttonEvent?.Invoke(); } );
	}

	/// <summary>
	/// Clearing before adding ensures an earlier action never runs after a new Refresh, and a null
	/// action leaves the button doing nothing.
	/// </summary>
	public void Refresh(string text, Action action) {
		textBox.text = text;
		buttonEvent = null;
		if (action != null) {
			buttonEvent += action;
		}
	}
}
