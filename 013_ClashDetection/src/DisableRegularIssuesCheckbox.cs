/*
 * A checkbox whose click area forwards clicks to OnClick and whose visible variant depends on two
 * flags.
 */
using System;
using amazon.lib;
using UnityEngine;
using UnityEngine.UI;

public class DisableRegularIssuesCheckbox : MonoBehaviour
{
    [SerializeField]
    Button clickArea;

    [SerializeField]
    ui5.Toggle5 toggle;

    [SerializeField] 
    GameObject normalModeObj;

    [SerializeField] 
    GameObject loadModeObj;

    public event Action OnClick;

    bool Enabled;
    bool loadModeEnabled;

    void Awake()
    {
        clickArea.onClick.AddListener(() => OnClick());
    }

    public void SetIsEnabled(bool value)
    {
        Enabled = value;
        RefreshVisual();
    }

    public void SetState(bool value)
    {
        toggle.SetState(value);
    }

    public void SetIsLoadMode(bool value)
    {        
        loadModeEnabled = value;
        RefreshVisual();
    }

    /// <summary>
    /// When the checkbox is not enabled, both objects are hidden. Otherwise the load-mode flag
    /// decides which of the two is shown, so at most one is active.
    /// </summary>
    void RefreshVisual()
    {
        normalModeObj.SetActive(Enabled && !loadModeEnabled);
        loadModeObj.SetActive(Enabled && loadModeEnabled);
    }
}
