/*
 * Sizes a container to its label's text plus a border on each side. If maxWidth is positive, the
 * width is capped there and the label text is cut short with "..." to fit. The full text is kept
 * in FullLabelText so that RefreshWidth can always measure from the untruncated string.
 */
using UnityEngine;
using iGUI;

[ExecuteInEditMode]
public class WidthByLabel : MonoBehaviour
{
	[SerializeField]
	iGUILabel label;

	int maxWidth;
	[SerializeField]
	iGUIElement container;

	[SerializeField]
	float border = 9;
	string shortSign = "...";
	GUIContent content;
	GUIContent shortenedContent;
	[SerializeField]
	bool update;
	GUIStyle currentStyle;
	string FullLabelText { get; set; }

    void Awake()
	{
		if (label == null) label = GetComponentInChildren<iGUILabel>();
		if (container == null) container = GetComponent<iGUIElement>();
		content = new GUIContent();
		shortenedContent = new GUIContent();

		// The style is captured once here and used later to estimate how many characters fit.
		currentStyle = label.style;
	}

	public void Refresh(string text, int maxWidth = 0)
	{
		this.maxWidth = maxWidth;
		label.label.text = text;
		FullLabelText = text;

		RefreshWidth();
	}

	public void RefreshWidth()
	{
		content.text = FullLabelText;
		// For example, text measuring 100 with border 9 gives a width of 118.
		float w = label.style.CalcSize(content).x + border * 2;
		// A maxWidth of zero or less means no cap.
		if (maxWidth > 0)
		{
			container.setWidth(Mathf.Min(w, maxWidth));
			// Truncation happens only when the text overflows. Otherwise the label keeps the full
			// text that Refresh set.
			if (w > maxWidth)
			{
				label.label.text = CalculateShortenedText();
			}
		}
		else
		{
			container.setWidth(w);
		}
	}

	public string GetFullText()
	{
		return FullLabelText;
	}

	private string CalculateShortenedText()
	{
		if (string.IsNullOrEmpty(FullLabelText))
		{
			return string.Empty;
		}

		var availableWidthForText = container.getAbsoluteRectNonScaled().width - border * 2;
		// The available width is the container's rect after setWidth, minus both borders. For
		// example, a 20-character text with count 12 becomes its first 12 characters followed by
		// "...".
		var count = TextShortener.EstimateVisibleSignsCount(shortenedContent, FullLabelText, availableWidthForText, shortSign, currentStyle);

		//оставшийся текст помещается в предоставленое место - просто возвращаем его, никакого укорачивания
		if (count >= FullLabelText.Length)
		{
			return FullLabelText;
		}

		//строим укороченный вариант, если он меньше в длину чем остальной текст
		return FullLabelText.Substring(0, count) + shortSign;
	}
}
