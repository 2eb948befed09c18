/*
 * A modal update prompt that shows the changelog text in a scroll view with Skip, Install and
 * Later buttons and reports the choice through a callback. Show sets the titles, stores the
 * callback and message, and makes the box visible. Each button, or Escape, hides the box before
 * invoking the callback with its Answer. While visible, the box marks the projects screen passive
 * and, as an input consumer, swallows all input after running its hotkeys. Any screen state change
 * hides it without a callback.
 */
using UnityEngine;
using System;
using aux;
using application.logic;
using System.Collections.Generic;
using input2;
using ui.common;
using ui.screens.gallery.mvc;
using iGUI;

[RequireComponent(typeof(TransparencyAnimation))]
[RequireComponent(typeof(Area))]
public class UpdaterMessageBox : MonoBehaviour, input2.IToggleConsumer
{
    [SerializeField]
    private Element title;
    [SerializeField]
    private Element messageLabel;
    [SerializeField]
    private iGUIElement messageWindowContainer;
    [SerializeField]
    private iGUIElement messageContainer;
    [SerializeField]
    private ui.iGUIScrollViewExtented scroll;
    [SerializeField]
    private Element skipButton;
    [SerializeField]
    private Element installButton;
    [SerializeField]
    private Element laterButton;
    [SerializeField]
    private Element icon;

    private Action<Answer> callback;
    private List<TriggerData> triggers;
    private Animatable transparencyAnimation;

    /// <summary>
    /// Setting the same value does nothing. Otherwise the projects screen is made passive while the
    /// box shows, the transparency animation is toggled, and VisibleProp is updated for the
    /// listener registered in Awake.
    /// </summary>
    public bool Visible
    {
        get
        {
            return transparencyAnimation.Visible;
        }
        set
        {
            if (Visible == value)
                return;

            Singleton<ProjectsScreen>.Instance.GetComponent<iGUIElement>().passive = value;

            transparencyAnimation.Visible = value;

            VisibleProp.Value = value;
        }
    }

    #region Visibility Input
    public iGUIElement GestureBlockerElement
    {
        get
        {
            return messageWindowContainer;
        }
    }

    /// <summary>
    /// Input routing treats the box as active only while it is visible.
    /// </summary>
    bool input2.IToggleConsumer.IsActive
    {
        get
        {
            return Visible;
        }
    }
    #endregion

    #region Consumer
    /// <summary>
    /// Triggers run first, so Escape presses Later; then all remaining input data is consumed so
    /// nothing behind the box reacts.
    /// </summary>
    void IConsumer.Consume(IReusableData inputData)
    {
        Strategy.Consume(inputData, triggers);
        inputData.ConsumeAllData();
    }

    void IConsumer.Fill(Input2Log log)
    {
        log.Add("Updater Message Box");
        TriggerData.Fill(log, triggers, true);
    }
    #endregion

    /// <summary>
    /// Escape is bound to the Later button, so it answers Later and hides the box.
    /// </summary>
    private void InitHotkeys()
    {
        triggers = new List<TriggerData>();
        triggers.Add(TriggerData.Generate(laterButton, new HotKeyConfig(KeyCode.Escape)));
    }

    protected void Awake()
    {
        transparencyAnimation = GetComponent<Animatable>();
        skipButton.clickCallback += () =>
        {
            FireCallback(Answer.Skip);
        };
        installButton.clickCallback += () =>
        {
            FireCallback(Answer.Install);
        };
        laterButton.clickCallback += () =>
        {
            FireCallback(Answer.Later);
        };

        // Any screen change hides the box directly through Visible, so no Answer is delivered in
        // that case.
        Singleton<FeaturesController>.Instance.CurrentStateChanged += (ScreensEnum from, ScreensEnum to) => {
            Visible = false;
        };

        InitHotkeys();

        iGUIHelper.RegisterIGUIMsg(VisibleProp, true, this);
    }

    /// <summary>
    /// Hides the box before invoking the callback, so a callback that calls Show again reopens the
    /// box instead of having it hidden afterwards.
    /// </summary>
    void FireCallback(Answer ans)
    {
        Visible = false;
        if(callback != null)
        {
            callback(ans);
        }
    }

    void Start()
    {
        var area = GetComponent<Area>();
        area.clickCallback += () => {
        };
    }

    /// <summary>
    /// The Later button's title is not set here and keeps whatever it already has.
    /// </summary>
    public void Show(Action<Answer> callback, string message)
    {
        title.Title = UserText.updater_UpdateAvailableShort;
        skipButton.Title = UserText.SkipUpdate;
        installButton.Title = UserText.InstallUpdate;

        this.callback = callback;
        Message = message;

        Visible = true;
    }

    void OnClose()
    {
        Visible = false;
    }

    public enum Answer
    {
        Skip,
        Install,
        Later
    }

    string _message;
    string Message
    {
        get
        {
            return _message;
        }
        set
        {
            // An identical message is ignored, so the label and scroll height are recomputed only
            // when the text changes.
            if(_message == value)
                return;

            _message = value;

            UpdateUI(_message);
            if (messageLabel != null)
                messageLabel.Title = _message;
            
        }
    }

    /// <summary>
    /// Measures the text at the label's current unscaled width, sizes both the label and the scroll
    /// content to that height, and then refreshes the window container. The label must already have
    /// its final width for the computed height to be correct.
    /// </summary>
    void UpdateUI(string text)
    {
        GUIContent c = new GUIContent(text);

        float expectedWidth = messageLabel.getAbsoluteRectNonScaled().width;
        float calculatedHeight = messageLabel.Style.CalcHeight(c, expectedWidth);

        scroll.areaHeight = calculatedHeight;
        messageLabel.setHeight(calculatedHeight);

        messageWindowContainer.refreshRect();
    }

    EventedProperty<bool> VisibleProp = new EventedProperty<bool>();
}
