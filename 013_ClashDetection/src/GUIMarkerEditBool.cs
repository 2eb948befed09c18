/*
 * A yes/no editor for a nullable boolean, with a clear button. Refresh sets the caption, keeps the
 * caller's callback and switches on the toggle that matches the value. Pressing yes, no or clear
 * sets the toggles and then reports straight away through that callback. Clear drops the callback,
 * so later clicks still change the toggles but report nothing. The input-consumer members do
 * nothing.
 */
using iGUI;
using System;
using UnityEngine;
using input2;
using ui.common;
using info;


public class GUIMarkerEditBool : MonoBehaviour, iEditInfo, IToggleVisibilty, input2.IToggleConsumer, IRefreshableBy<GUIMarkerEditBool.RefreshData>, IClearable
{
    [SerializeField] iGUIElement container;
    [SerializeField] Element caption;
    [SerializeField] Element clearButton;
    [SerializeField] Element doneButton;
    [SerializeField] ToggleStrokeButton yes;
    [SerializeField] ToggleStrokeButton no;
    
    public struct RefreshData
    {
        public string caption;
        public RefNullable<bool> refvalue;
        public Action<RefNullable<bool>> OnReturn;
    }

    /// <summary>
    /// Set by Refresh and reset to null by Clear. Every button path checks it, so nothing is
    /// reported while it is null.
    /// </summary>
    private event Action<RefNullable<bool>> OnFinish;

    public bool IsOpen()
    {
        return container.enabled;
    }

    public void ToggleVisible(bool visible)
    {
        container.enabled = visible;
    }

    private void Awake()
    {
        doneButton.clickCallback += OnDoneClicked;
        clearButton.clickCallback += OnClearClicked;
        yes.OnClick += HandleOnYesClick;
        no.OnClick += HandleOnNoClick;
    }

    #region IRefreshableBy    

    void IRefreshableBy<RefreshData>.Refresh(RefreshData data)
    {
        this.caption.Title = data.caption;
        OnFinish = data.OnReturn;
        Refresh(data.refvalue);
    }

    #endregion

    void IClearable.Clear()
    {
        OnFinish = null;
    }

    /// <summary>
    /// Both toggles go off first, so at most one is on afterwards. Null leaves both off, true turns
    /// on yes and false turns on no.
    /// </summary>
    void Refresh(RefNullable<bool> refvalue)
    {
        yes.Toggle(false);
        no.Toggle(false);
        if (refvalue != null)
        {
            if (refvalue.Value)
            {
                yes.Toggle(true);
            }
            else
            {
                no.Toggle(true);
            }
        }
    }

    void HandleOnYesClick()
    {
        Refresh(new RefNullable<bool>(true));
        OnDoneClicked();
    }

    void HandleOnNoClick()
    {
        Refresh(new RefNullable<bool>(false));
        OnDoneClicked();
    }

    void OnClearClicked()
    {
        Refresh(null);
        OnDoneClicked();
    }

    void OnDoneClicked()
    {
        // The result is read back from the toggles, not from the button pressed. If neither toggle
        // is on, the callback gets null; otherwise it gets whether yes is on, so no gives false.
        if (OnFinish != null)
        {
            RefNullable<bool> b = null;
            if (yes.IsOn() || no.IsOn())
            {
                b = new RefNullable<bool>(yes.IsOn());
            }
            OnFinish(b);
        }
    }

    #region IToggleConsumer

    /// <summary>
    /// The panel reports itself as never active and ignores the input and log it is given.
    /// </summary>
    bool input2.IToggleConsumer.IsActive => false;
    void input2.IConsumer.Consume(IReusableData inputData) { }
    void input2.IConsumer.Fill(Input2Log log) { }
    #endregion

}
