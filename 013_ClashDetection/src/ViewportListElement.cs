/*
 * List row that shows a name and a scale caption with a selection toggle, and forwards clicks on
 * its two click areas as OnClick and OnToggleClick. Setting the name resizes the scale caption to
 * fill the width that remains.
 */
using System;
using ui5;
using UnityEngine;
using UnityEngine.UI;

public class ViewportListElement : ui6.BaseView5
{
    private const int leftAndRightOffsets = 53;
    
    private const int minScaleCaptionWidth = 83;
    
    [SerializeField]
    private Button clickArea;
    [SerializeField]
    private Text NameCaption;
    [SerializeField]
    private Text ScaleCaption;
    
    [SerializeField]
    private Button toggleClickArea;
    [SerializeField]
    private Toggle5 toggle;
    
    public event Action OnClick;
    public event Action OnToggleClick;

    void Awake()
    {
        clickArea.onClick.AddListener(() =>
        {
            this.OnClick?.Invoke();
        });

        toggleClickArea.onClick.AddListener(() =>
        {
            this.OnToggleClick?.Invoke();
        });
    }
    
    public void SetName(string name)
    {
        NameCaption.text = name;
        RefreshLayout();
    }

    public void SetScaleCaption(string scale)
    {
        ScaleCaption.text = scale;
    }

    /// <summary>
    /// Only SetName calls this, so later container width changes do not resize the caption.
    /// Example: container 300 and name 120 give 300 - 53 - 120 = 127; a name of 200 gives 47, which
    /// is raised to the 83 minimum.
    /// </summary>
    private void RefreshLayout()
    {
        float containerWidth = thisContainer.rect.width;

        float availableWidth = containerWidth - leftAndRightOffsets;
        float nameCaptionWidth = GetTextWidth(NameCaption);
        
        float width = (availableWidth - nameCaptionWidth);
        if (width < minScaleCaptionWidth)
        {
            width = minScaleCaptionWidth;
        }
        
        ScaleCaption.rectTransform.sizeDelta = new Vector2(width, ScaleCaption.rectTransform.sizeDelta.y);
    }

    /// <summary>
    /// Measures the text at the UI DPI scale, then divides by that scale and rounds, so the width
    /// comes back in layout units.
    /// </summary>
    private float GetTextWidth(Text textComponent)
    {
        TextGenerationSettings settings =
            textComponent.GetGenerationSettings(new Vector2(0, textComponent.rectTransform.rect.height));
        settings.scaleFactor = RetinaSupport.uiDPIScale;
        textComponent.cachedTextGenerator.Populate(textComponent.text, settings);
        return Mathf.Round(textComponent.cachedTextGenerator.GetPreferredWidth(textComponent.text, settings) / RetinaSupport.uiDPIScale);
    }

    public void SetIsSelected(bool value)
    {
        this.toggle.SetState(value);
    }
}
