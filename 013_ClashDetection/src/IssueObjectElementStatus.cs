/*
 * Shows a marker status as a colored, localized label whose width fits the text. SetStatus takes
 * the color and text key from MarkersHelper.statuses, and RefreshSize then measures the text and
 * sets the width.
 */
using UnityEngine;
using UnityEngine.UI;
using Daltalia.Localization;
using vim;
using Vector2 = UnityEngine.Vector2;

public class IssueObjectElementStatus : MonoBehaviour
{
  private float horizontalOffset = 9f;
  
  [SerializeField] private RectTransform rectTransform;
  [SerializeField] private Text statusText;
  [SerializeField] private Image statusBackground;

  
  public void SetStatus(vim.Marker.StatusEnum status)
  {
    var st = MarkersHelper.statuses[status];
    statusBackground.color = st.color;
    statusText.color = st.color;

    statusText.text = LocalizationImpl.Instance.Localize(st.text);
    
    RefreshSize(statusText.text);
  }

  private void RefreshSize(string str)
  {
    TextGenerationSettings generationSettings =
      statusText.GetGenerationSettings(new Vector2(0, 17));
    TextGenerator generator = statusText.cachedTextGenerator;

    generator.Populate(str, generationSettings);

    // Preferred text width plus the 9-unit offset on each side: text 60 wide gives 78.
    var width = generator.GetPreferredWidth(str, generationSettings) + horizontalOffset*2;
    rectTransform.sizeDelta = new Vector2(width, rectTransform.sizeDelta.y);
  }
}
