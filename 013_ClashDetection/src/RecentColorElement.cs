/*
 * View for one recent-color swatch: it paints its color, shows or hides the selection and remove
 * markers, and forwards taps on its click area through OnClick. Its square size is 36 on tablets
 * and 30 otherwise, which matches the RecentColorPresenter.height used by the list layout.
 */
using System;
using ui6;
using UnityEngine;
using UnityEngine.UI;

public class RecentColorElement : BaseView5
{
    [SerializeField]
    private Image imageColor;
    [SerializeField]
    private GameObject selectObject;
    [SerializeField]
    private Button clickArea;
    [SerializeField]
    private GameObject removeImageObject;

    private Color color;
    public Color Color => color;

    private float size
    {
        get
        {
            return GlobalObservers.Is_Tablet.Value ? 36 : 30;
        }
    }

    public event Action OnClick;

    private void Awake()
    {
        clickArea.onClick.AddListener(()=> OnClick?.Invoke());
        RefreshSizeByPlatform();
    }

    private void RefreshSizeByPlatform()
    {
        thisContainer.sizeDelta = new Vector2(size, size);
    }

    public void SetColor(Color _color)
    {
        color = _color;
        imageColor.color = _color;
    }

    public void SetIsSelected(bool value)
    {
        selectObject.SetActive(value);
    }

    public void SetIsRemoveMode(bool value)
    {
        removeImageObject.SetActive(value);
    }
}
