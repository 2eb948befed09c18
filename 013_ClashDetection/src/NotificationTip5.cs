/*
 * A dismissible tip panel that shows itself unless the user has chosen not to be notified, a
 * choice stored in PlayerPrefs under the key passed to Init, and optionally at most once per run.
 * Init must run before ShowIfNotRemembered or Show, since the key and the caption provider come
 * from it. The done button, also triggered by the Escape and Return hotkeys, hides the tip and
 * raises OnDone. The don't-notify button stores 0 under the key, hides the tip and raises
 * OnDontNotify. The caption is fetched again from the provider each time the tip becomes visible.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using input2;

public class NotificationTip5 : MonoBehaviour, IToggleConsumer
{
    #region Inspector
    [SerializeField] private RectTransform container;
    [SerializeField] private Text caption;
    
    [SerializeField] private Button doneBtn;
    [SerializeField] private Button dontNotifyBtn;
    
    [SerializeField] private bool resetSaveKeyInEditor;
    #endregion

    #region Private
    private string saveNotifyKey;
    private Func<string> localizationProvider;

    private bool showOnceInARun;
    /// <summary>
    /// Set by every Show call, including direct calls that bypass CanShow, so those also count
    /// towards the once-per-run limit.
    /// </summary>
    private bool showedOnThisRun;

    private List<TriggerData> triggers;
    #endregion

    #region Events
    public event Action OnDone;
    public event Action OnDontNotify;
    #endregion

    #region Public
    public void Init(string saveNotifyKey, Func<string> localizationProvider, bool showOnceInARun = true)
    {
        this.saveNotifyKey = saveNotifyKey;
        this.localizationProvider = localizationProvider;
        
        this.showOnceInARun = showOnceInARun;
    }

    public bool ShowIfNotRemembered()
    {
        if (CanShow())
        {
            Show();
            return true;
        }

        return false;
    }
    
    public void Show()
    {
        showedOnThisRun = true;
        Visible = true;
    }

    private bool CanShow()
    {
        // Example: with showOnceInARun true and the tip already shown, this returns false. With it
        // false, the tip shows on every call until the user opts out.
        return !UserClickedDontNotify() && (!showOnceInARun || !showedOnThisRun);
    }

    private bool UserClickedDontNotify()
    {
        // A missing key reads as 1, meaning notify; any stored value other than 1 counts as opted
        // out.
        const bool defaultSaved = true;
        int savedValue = PlayerPrefs.GetInt(saveNotifyKey, defaultSaved ? 1 : 0);
        return !(savedValue == 1);
    }

    public void HideIfVisible()
    {
        Visible = false;
    }
    #endregion

    #region Monobehaviour methods
    private void Start()
    {
        doneBtn.onClick.AddListener(DoneBtn_clickCallback);
        dontNotifyBtn.onClick.AddListener(DontNotifyBtn_clickCallback);
        
        InitHotkeys();
    }
    
    /// <summary>
    /// The triggers list is built in Start, so it is null until Start has run.
    /// </summary>
    public void Consume(IReusableData inputData)
    {
        Strategy.Consume(inputData, triggers);
    }

    public void Fill(Input2Log log)
    {
        log.Add("Notification Tooltip");
        TriggerData.Fill(log, triggers, true);
    }
    
    private void InitHotkeys()
    {
        triggers = new List<TriggerData>();
            
        triggers.Add(TriggerData.Generate(doneBtn,
            new HotKeyConfig(KeyCode.Escape),
            new HotKeyConfig(KeyCode.Return)));
    }
    #endregion

    #region Private methods
    /// <summary>
    /// Reads the GameObject's own active flag; setting it to true also refreshes the caption text.
    /// </summary>
    bool Visible
    {
        get
        {
            return this.gameObject.activeSelf;
        }
        set
        {
            this.gameObject.SetActive(value);
            if (value)
            {
                this.Reposition();
            }
        }
    }

    public bool IsActive
    {
        get
        {
            return Visible;
        }
    }

    /// <summary>
    /// Only replaces the caption text with the provider's current string; nothing is moved.
    /// </summary>
    private void Reposition()
    {
        string text = localizationProvider();

        caption.text = text;
    }

    private void DontNotifyBtn_clickCallback()
    {
        const int dontNotify = 0;
        PlayerPrefs.SetInt(saveNotifyKey, dontNotify);
        this.Visible = false;
        
        if (OnDontNotify != null)
        {
            OnDontNotify();
        }
    }

    private void DoneBtn_clickCallback()
    {
        this.Visible = false;
        if (OnDone != null)
        {
            OnDone();
        }
    }
    #endregion
}
