/*
 * Wraps a localized toggle button used as a filter option. Clicks on the toggle are re-raised as
 * onClick. The caption comes from a localization key that is kept so a language change can
 * translate it again. Toggle sets the toggle state and the pipka element's visibility together.
 */
using System;
using iGUI;
using Daltalia.Localization;
using UnityEngine;

[RequireComponent(typeof(iGUIElement))]
public class MarkerRadioFilter : MonoBehaviour
{
    [System.NonSerialized]
    public iGUIElement container;
    [SerializeField]
    private iGUIToggleButtonController toggle;
    [SerializeField]
    private iGUIElement pipka;
    [SerializeField]
    private iGUILabel label;

    /// <summary>
    /// This holds the last key given to SetCaptionKey, so the caption can be relocalized.
    /// </summary>
    private string localizationKey;

    public event Action onClick;

    void Awake()
    {
        container = GetComponent<iGUIElement>();
        toggle.clickCallback2 += OnClick;
        LocalizationImpl.Instance.OnLanguageWasChanged += HandleOnLanguageWasChanged;
    }

    private void HandleOnLanguageWasChanged()
    {
        SetCaptionKey(localizationKey);
    }

    private void OnClick(iGUIToggleButtonController btn)
    {
        if(onClick != null)
        {
            onClick();
        }
    }

    public bool IsOn()
    {
        return toggle.On;
    }

    public void SetCaptionKey(string key)
    {
        localizationKey = key;
        var caption = LocalizationImpl.Instance.Localize(localizationKey);
        label.label.text = caption;
    }

    public void Toggle(bool selected)
    {
        // This keeps the pipka element's visibility in step with the selected state passed to the
        // toggle.
        pipka.setEnabled(selected);
        toggle.SetState(selected);
    }
}
