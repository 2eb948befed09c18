/*
 * Resizes an underline rect to match its row's caption width each time the DropdownElement caption
 * changes. Text is measured at the DPI scale, converted back to UI units and rounded. The width is
 * capped so the underline fits inside the row after leftOffset and 2 more units.
 */
using UnityEngine;
using UnityEngine.UI;

namespace AppProfiler
{
	public class DropdownTextUnderline : MonoBehaviour
	{
		[SerializeField]
		private DropdownElement dropdownElement;
		[SerializeField]
		private Text textCaption;
		[SerializeField]
		private RectTransform rectTransform;

		private RectTransform parentRT;
		private float leftOffset = 12;

		private void Awake()
		{
			parentRT = dropdownElement.transform as RectTransform;
			dropdownElement.OnCaptionChanged += OnCaptionChangedHandler;
		}

		private void OnCaptionChangedHandler()
		{
			var texterz = new TextGenerator(textCaption.text.Length);
			var texGenSettings = textCaption.GetGenerationSettings(new Vector2(0, textCaption.rectTransform.rect.height));
			texGenSettings.scaleFactor = RetinaSupport.uiDPIScale;
			texterz.Populate(textCaption.text, texGenSettings);
			float preferW = Mathf.Round(texterz.GetPreferredWidth(textCaption.text, texGenSettings) / RetinaSupport.uiDPIScale);
			// With a row width of 200 and a text width of 250, the result is min(250, 200 - 12 -
			// 2) = 186.
			preferW = Mathf.Min(preferW, (parentRT.rect.width - leftOffset - 2));
			rectTransform.sizeDelta = new Vector2(preferW, rectTransform.rect.height);
		}
	}
}
