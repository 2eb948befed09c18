/*
 * Shows a modal message that lists the values a broken stamp type or category refers to, with a
 * clean-up button and a close button. Both public Show overloads set the title and pass control to
 * a private Show. That method stores the clean-up callback, makes the window visible and builds
 * one text block per non-empty group of missing keys. Setting Message measures the text and
 * resizes the layout, capping the panel at maxContentHeight so that longer lists scroll. While the
 * window is active, Consume maps Escape to the close button and swallows all other input.
 */
using aux;
using iGUI;
using input2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ui;
using ui.common;

[RequireComponent(typeof(TransparencyAnimation))]
[RequireComponent(typeof(Area))]
public class BrokenStampMessage : MonoBehaviour, IToggleConsumer
{
    string _message;

    [SerializeField]
    iGUIElement messageWindowContainer;

    #region layout

    [Header("layout")]

    [SerializeField]
    iGUIElement verticalContainerPanel;

    [SerializeField]
    iGUIElement top;

    [SerializeField]
    iGUIElement middleTextContainer;

    [SerializeField]
    iGUIElement bottom;
    
    [Space]
    #endregion

    [SerializeField]
    Element title;
    [SerializeField]
    Element messageTitle;

    [SerializeField]
    Element messageLabel;
    [SerializeField]
    Element messageExplanation;

    [SerializeField]
    iGUIScrollViewExtented scroll;

    [SerializeField]
    Element blocker;
    [SerializeField]
    Element removeMissingsButton;
    [SerializeField]
    Element closeBtnButton;

    /// <summary>
    /// This is stored by the private Show and invoked when the clean-up button is clicked. It may
    /// be null.
    /// </summary>
    Action OnRemoveMissings;
    [SerializeField]
    int maxContentHeight = 200;
    Animatable transparencyAnimation;
    EventedProperty<bool> VisibleProp = new EventedProperty<bool>();

    public bool Visible
    {
        get { return transparencyAnimation.Visible; }
        set
        {
            // The early return keeps VisibleProp from being reassigned when the visibility does
            // not change.
            if (Visible == value) return;
            transparencyAnimation.Visible = value;
            VisibleProp.Value = value;
        }
    }

    List<TriggerData> triggers;

    public iGUIElement GestureBlockerElement
    {
        get
        {
            return messageWindowContainer;
        }
    }

    string Message
    {
        get
        {
            return _message;
        }
        set
        {
            _message = value;
            // The layout is measured from the new string itself before the label receives it, so
            // the result does not depend on the label's previous title.
            UpdateUI(_message);
            if (messageLabel != null) messageLabel.Title = _message;
        }
    }

    protected void Awake()
    {
        triggers = new List<TriggerData>
        {
            TriggerData.Generate(closeBtnButton, new HotKeyConfig(KeyCode.Escape)),
        };

        transparencyAnimation = GetComponent<Animatable>();

        // The empty handler gives the blocker a click callback, so it catches clicks aimed at what
        // lies beneath it.
        blocker.clickCallback += () => { };

        removeMissingsButton.clickCallback += RemoveMissingsButton_clickCallback;
        closeBtnButton.clickCallback += CloseBtnButton_clickCallback;

        iGUIHelper.RegisterIGUIMsg(VisibleProp, true, this);
    }

    public bool IsActive
    {
        get { return Visible; }
    }

    public void Show(StampType stamp, StampBrokenHelper.MissingsDict missings, Action OnRemoveMissngs)
    {
        var preset = stamp.vimStampData;
        // For example, abbreviation W and title Wall give the quoted label "W - Wall", which is
        // used in both the title and the explanation.
        var abbr = "\"" + preset.StampAbbr + " - " + preset.Title + "\"";
        title.Title = string.Format(UserText.StampTypeIsBroken, abbr);
        Show(false, abbr, missings, OnRemoveMissngs);
    }

    public void Show(StampsCategory category, StampBrokenHelper.MissingsDict missings, Action OnRemoveMissngs)
    {
        var preset = category.TryGetVimData();
        // When the category has no data, this overload logs an error and returns without opening
        // the window.
        if(preset == null)
        {
            Debug.LogError("Category with null preset can never have missings");
            return;
        }
        var name = "\"" + preset.Title + "\"";
        title.Title = string.Format(UserText.StampCategoryIsBroken, name);
        Show(true, name, missings, OnRemoveMissngs);
    }

    void Show(bool isCategory, string presetName, StampBrokenHelper.MissingsDict missings, Action OnRemoveMissings)
    {
        this.OnRemoveMissings = OnRemoveMissings;
        
        // Visibility is set before the empty check. An empty dictionary therefore opens the window
        // and closes it again at once through the close callback, without running the clean-up
        // action.
        Visible = true;

        if (!missings.Any())
        {
            CloseBtnButton_clickCallback();
            return;
        }

        var localization = Daltalia.Localization.LocalizationImpl.Instance;
        messageTitle.Title = UserText.TemplateValuesAreNotInProject;

        var explanationKey = isCategory ? UserText.FixStampCategoryExplanation : UserText.FixStampTypeExplanation;
        messageExplanation.Title = string.Format(explanationKey, "\"" + UserText.CleanUp + "\"", presetName);

        removeMissingsButton.Title = string.Format(UserText.CleanUpExtended, presetName);

        var firstItem = true;
        
        var msg = "";
        // Each non-empty group becomes "localized type: formatted keys", with a blank line between
        // groups. firstItem keeps a separator from appearing before the first group. Empty groups
        // are logged and skipped, so they add no separator either.
        foreach (var kvp in missings)
        {
            if (kvp.Value.Any())
            {
                if (!firstItem)
                {
                    msg += "\n\n";
                }
                var type = kvp.Key;
                var keys = kvp.Value;
                msg += localization.Localize(StampsHelper.GetLocalizationString(type)) + ": " + ListUtil.FormString(keys.ToList());
                if (firstItem)
                {
                    firstItem = false;
                }
            }
            else
            {
                Debug.LogError("missings should not contain empty sets");
            }
        }
        Message = msg;
    }

    void CloseBtnButton_clickCallback()
    {
        Visible = false;
    }

    void RemoveMissingsButton_clickCallback()
    {
        Visible = false;
        if (OnRemoveMissings != null) OnRemoveMissings();
    }

    void UpdateUI(string text)
    {
        GUIContent content = new GUIContent(text);

        var topH = top.getAbsoluteRectNonScaled().height;
        var bottomH = bottom.getAbsoluteRectNonScaled().height;

        var labelW = messageLabel.getAbsoluteRectNonScaled().width;
        // This is the height the whole text needs at the label's current width. The scroll area
        // and the label get this full height even when the visible panel is capped.
        var labelH = messageLabel.Style.CalcHeight(content, labelW);

        scroll.areaHeight = labelH;
        messageLabel.setHeight(labelH);

        var totalH = topH + labelH + bottomH;
        
        // For example, top 40, bottom 60 and label 150 give a total of 250, which is over 200. The
        // panel becomes 200 and the middle container 100, and the scroll view shows the rest. With
        // a label of 80 the total of 180 fits, and every part keeps its natural height.
        if (totalH > maxContentHeight) {
            verticalContainerPanel.setHeight(maxContentHeight);
            middleTextContainer.setHeight(maxContentHeight - topH - bottomH);
        }
        else
        {
            verticalContainerPanel.setHeight(totalH);
            middleTextContainer.setHeight(labelH);
        }

        messageWindowContainer.refreshRect();
    }

    public void Consume(IReusableData inputData)
    {
        Strategy.Consume(inputData, triggers);
        // After the triggers run, all remaining data is consumed, so no input passes through the
        // message to other consumers.
        inputData.ConsumeAllData();
    }

    public void Fill(Input2Log log)
    {
        log.Add("BrokenPresetMessage");
        TriggerData.Fill(log, triggers, true);
    }
}
