/*
 * Trims a Text label until it fits its rect width and appends a shortener, "..." by default.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
	public class TextShortenerUI : MonoBehaviour 
	{
		[System.NonSerialized] public Text label;
		
		[SerializeField] private string shortener = "...";

		private string _fullText = string.Empty;
		
		private RectTransform textTransform;
		public string fullText {
			set {
				// Recalculation happens only when the text changes. Call RecalculateText after a
				// resize.
				if( _fullText != value )
				{
					_fullText = value;
					SetAndRecalculateText( _fullText, shortener );
				}
			}

			get
			{
				return _fullText;
			}
		}

    	void Awake()
		{
			label = GetComponent<Text>();

			textTransform = label.rectTransform;

			fullText = label.text;
		}
		
		public void RecalculateText()
		{
			SetAndRecalculateText( _fullText, shortener );
		}
		
		private bool NeedToShortenCurrentText()
		{
			// sizeDelta.x equals the rect width only when the anchors are not stretched.
			return LayoutUtility.GetPreferredWidth( textTransform ) > textTransform.sizeDelta.x;
		}
		
		private void SetAndRecalculateText( string full, string pShortener )
		{
			Debug.LogWarning("SetAndRecalculateText");
			label.text = full;

			if(NeedToShortenCurrentText())
			{
				label.text = full + pShortener;
				
				while(NeedToShortenCurrentText())
				{
					// Each pass drops the last character before the shortener, so "Hello world..."
					// becomes "Hello worl...". When nothing is left to drop, the label is cleared.
					int index = label.text.Length - 1 - pShortener.Length;
					if(index < 0)
					{
						label.text = string.Empty;
						return;
					}

					label.text = label.text.Substring(0, index) + pShortener;
				}
			}
		}
	}
}
