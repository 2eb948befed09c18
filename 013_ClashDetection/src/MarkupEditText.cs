/*
 * Shows a modal text-editing window and reports the result through callbacks. Show fills the
 * field, makes the window visible and stores the callbacks. Confirm passes the text to onFinish
 * and cancel calls onCancel, and both then hide the window; ForceClose hides it without calling
 * either. Enter and Escape are bound to those two buttons as hotkeys. The layout is recomputed
 * whenever the text height or the keyboard target changes.
 */
using System;
using System.Collections.Generic;
using aux;
using iGUI;
using input2;
using UnityEngine;

public class MarkupEditText : MonoBehaviour, IToggleConsumer
{
    [SerializeField] iGUIElement container;
    [SerializeField] iGUIElement messageContainer;
    [SerializeField] iGUIElement message;
    [SerializeField] iGUIElement iosLayoutContainer;
    [SerializeField] ui.common.Element blocker;
    [SerializeField] ui.common.Element confirm;
    [SerializeField] ui.common.Element cancel;
    [SerializeField] iGUIScrollView scroll;
    [SerializeField] ui.text.MultilineField textField;

    public bool Visible 
    {
        get
        {
            return container.enabled;
        }
        private set
        {
            var oldValue = container.enabled;
            container.enabled = value;

            // OnVisibilityChanged fires only when the value actually changes, so repeated hides
            // are silent.
            if (oldValue != value)
            {
                if (OnVisibilityChanged != null)
                {
                    OnVisibilityChanged(value);
                }
            }
        }
    }

    public Action<bool> OnVisibilityChanged;

    System.Action<string> onFinish;
    System.Action onCancel;
    List<TriggerData> triggers;

    void Awake()
    {
        // An empty handler on the blocker means its clicks do nothing here.
        blocker.clickCallback += () => { };
        confirm.clickCallback += confirm_clickCallback;
        cancel.clickCallback += cancel_clickCallback;
        textField.valueChangeCallback += OnMessageTextChanged;
        InitHotkeys();
    }

    void Start()
    {
    }

    //IToggleConsumer
    bool IToggleConsumer.IsActive
    {
        get
        {
            return Visible;
        }
    }
    void IConsumer.Consume(IReusableData inputData)
    {
        // Input goes to the two hotkey triggers, and then all of it is marked consumed whether or
        // not a trigger matched.
        Strategy.Consume(inputData, triggers);
        inputData.ConsumeAllData();
    }
    void IConsumer.Fill(Input2Log log)
    {
        log.Add("Edit Text");
        TriggerData.Fill(log, triggers, true);
    }
    void InitHotkeys()
    {
        triggers = new List<TriggerData>();
        //Enter
        triggers.Add(TriggerData.Generate(confirm,
            new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)));
        //ESC
        triggers.Add(TriggerData.Generate(cancel,
            new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)));
    }

    /// <summary>
    /// Holds the last element reported as the keyboard target; it is compared with
    /// iosLayoutContainer to decide whether the keyboard is out.
    /// </summary>
    iGUIElement lastTartget;
    public void OnKeyboardOutChanged(iGUIElement target)
    {
        // The layout is redone only when the target switches to or from iosLayoutContainer; other
        // switches just update lastTartget.
        if (lastTartget == iosLayoutContainer || target == iosLayoutContainer)
        {
            RepositionContent(target == iosLayoutContainer);
        }
        lastTartget = target;
    }

    public void Show(string str, Action<string> onFinish, Action onCancel)
    {                   
        textField.Value = str;
        this.Visible = true;
        this.onFinish = onFinish;
        this.onCancel = onCancel;

        // Layout starts as if the keyboard is not out, whatever lastTartget holds.
        RepositionContent(false);
        textField.focus();
    }

    public void ForceClose()
    {
        // Callbacks are cleared before hiding so neither is invoked.
        onFinish = null;
        onCancel = null;
        this.Visible = false;
    }

    void cancel_clickCallback()
    {
        if (onCancel != null)
        {
            onCancel();
        }
        this.Visible = false;
    }

    void confirm_clickCallback()
    {
        if (onFinish != null)
        {
            onFinish(textField.Value);
        }
        this.Visible = false;
    }

    /// <summary>
    /// Holds the last measured text height, starting at 0; OnMessageTextChanged redoes the layout
    /// only when it changes.
    /// </summary>
    float lastTextHeight;

    void OnMessageTextChanged(ui.text.TextControl text)
    {
        var content = new GUIContent(text.Value);
        float height = text.Style.CalcHeight(content, text.getAbsoluteRectNonScaled().width);

        if (lastTextHeight != height)
        {
            lastTextHeight = height;
            RepositionContent(lastTartget == iosLayoutContainer);
        }
    }

    void RepositionContent(bool keyboardIsOut)
    {
        //reposition content
        {
            float totalHeight = 0;

            float titleHeight = 0;
            textField.setY(titleHeight);
            totalHeight += titleHeight;

            //text field
            var content = new GUIContent(textField.Value);
            // Field height is the text's wrapped height at the field's current width, plus 18.
            float textHeight = textField.Style.CalcHeight(content, textField.getAbsoluteRectNonScaled().width);
            //константа
            textHeight += 18;
            textField.setHeight(textHeight);

            totalHeight += textHeight;

            // The scroll position moves by the same amount as the content height. Example: an area
            // growing from 100 to 130 shifts the scroll by 30.
            var diff = totalHeight - scroll.areaHeight;
            scroll.areaHeight = totalHeight;
            scroll.setVerticalScrollPosition(scroll.scrollPosition.y + diff);
        }

        {
            int indent = 128;
            // The top margin is 128; the bottom is the on-screen keyboard height when it is out,
            // otherwise 128.
            int bottom = keyboardIsOut ? Singleton<ui.iOSLayoutCorrector>.Instance.TouchScreenKeyboardHeight : 128;
            messageContainer.setMargin(new RectOffset(0, 0, indent, bottom));
        }

        var windowHeight = messageContainer.getAbsoluteRectNonScaled().height;

        //actual height
        {
            var margin = 9;
            var windowContentHeight = 48;
            // Height is 9 plus the content plus 48, capped by the container. Example: content of
            // 130 gives 187, shown as 150 if the container is 150 high.
            var requiredHeight = margin + scroll.areaHeight + windowContentHeight;
            var msgHeight = Mathf.Min(requiredHeight, windowHeight);
            message.setHeight(msgHeight);
        }

        //refresh
        messageContainer.container.refreshRect();
    }
}
