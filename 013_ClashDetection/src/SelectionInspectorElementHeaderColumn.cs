/*
 * Table column header that shows a category and a property name and keeps a clamped preferred
 * width. It answers hit tests that tell a caller whether the mouse is over the header body, its
 * horizontal span or its right border. Changing the width or the labels resizes the text area so
 * the text stays clear of the arrow icon.
 */
using System;
using aux;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using ralveto.db;

public class SelectionInspectorElementHeaderColumn : BaseView5
{
    public RectTransform rectTransform => thisContainer;
    public RectTransform rightBorderRT;

    [SerializeField] Button clickArea;
    [SerializeField] LayoutElement layoutElement;
    [SerializeField] Text textCategory;
    [SerializeField] Text textName;
    [SerializeField] RectTransform textAreaRT;
    public bool IsActive => gameObject.activeSelf;

    AttribBase attrib;

    private const float arrowIconWidth = 16;
    private const float textLeftOffset = 12;

    public event Action OnClick;
    /// <summary>
    /// Starts with an empty handler, so raising it needs no null check.
    /// </summary>
    public event Action<float> OnEditWidth = (float w) => { };
    public float Width
    {
        get => layoutElement.preferredWidth;
        set
        {
            // Width never drops below the layout element's minWidth.
            float w = Mathf.Max(layoutElement.minWidth, value);
            layoutElement.preferredWidth = w;
            RefreshTextAreaWidth();
        }
    }

    public bool MainColumn;

    private void Awake()
    {
        thisContainer = transform as RectTransform;
        clickArea.onClick.AddListener(() => OnClick?.Invoke());
    }

    public void SetLabel(string categoryName, string propertyName)
    {
        textCategory.text = categoryName;
        textName.text = propertyName;
        RefreshTextAreaWidth();
    }

    public bool IsConsumeMouseByBody(Vector2 mouse)
    {
        return RectTransformUtility.RectangleContainsScreenPoint(rectTransform, mouse.AdoptUIToScreen());
    }

    public bool IsConsumeMouseByDrag(Vector2 mouse)
    {
        // Tests only the horizontal span and treats the transform position as the rect's center.
        // The mouse counts if its x lies within half the converted width on either side.
        var anchor = RectTransformUtility.WorldToScreenPoint(UnityHelpers.UICamera, rectTransform.position);
        var size = new Vector2(rectTransform.rect.width, rectTransform.rect.height).AdoptUIToScreen();
        var x = anchor.x - size.x / 2;
        var xr = anchor.x + size.x / 2;
        return x <= mouse.x && xr >= mouse.x;
    }

    public bool IsConsumeMouseByRightBorder(Vector2 mouse)
    {
        return RectTransformUtility.RectangleContainsScreenPoint(rightBorderRT, mouse.AdoptUIToScreen());
    }

    private void RefreshTextAreaWidth()
    {
        var lw = Width;
        var pwCtg = GetPreferredWidth(textCategory);
        var pwName = Mathf.Max(GetPreferredWidth(textName), pwCtg);

        // The text area takes the wider label but is capped so that it, the 16 arrow width and the
        // 12 left offset fit the column. For example, Width 100 and a 90-wide label give 100-16-12
        // = 72.
        if (pwName + arrowIconWidth + textLeftOffset > lw)
        {
            pwName = lw - arrowIconWidth - textLeftOffset;
        }

        textAreaRT.sizeDelta = new Vector2(pwName, textAreaRT.sizeDelta.y);
    }

    private float GetPreferredWidth(Text textObj)
    {
        TextGenerator textGen = new TextGenerator(textObj.text.Length);
        // Measures with the label's own generation settings at its current rect height.
        var generationSettings = textObj.GetGenerationSettings(new Vector2(0, textObj.rectTransform.rect.height));
        return textGen.GetPreferredWidth(textObj.text, generationSettings);
    }
}
