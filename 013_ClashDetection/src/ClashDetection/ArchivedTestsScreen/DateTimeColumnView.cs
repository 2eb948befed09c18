/*
 * Shows a date caption and a time caption in one column of a row. The row can set the column's
 * horizontal position and width, while its vertical position and height stay unchanged.
 */
using UnityEngine;
using UnityEngine.UI;


namespace ClashDetection.ArchivedTestsScreen
{
	using ClashTestRevision;

	public class DateTimeColumnView : MonoBehaviour, IHasWidthAndPosition
	{
		[SerializeField]
		Text dateCaption;
		[SerializeField]
		Text timeCaption;

		[SerializeField]
		RectTransform rectTransform;

		public void SetCaption(string date, string time)
		{
			dateCaption.text = date;
			timeCaption.text = time;
		}

		public void SetPosition(float x)
		{
			rectTransform.anchoredPosition = new Vector2(x, rectTransform.anchoredPosition.y);
		}

		public void SetWidth(float w)
		{
			rectTransform.sizeDelta = new Vector2(w, rectTransform.sizeDelta.y);
		}
	}
}
