/*
 * Base class for a panel that shows one integration's login state and a message line inside an
 * iGUIElement. Subclasses supply the event subscriptions, the login and logout click handlers and
 * Fetch. Start caches the holder, records its starting order, wires the login and logout buttons,
 * and then calls Subscribe. OnDestroy calls Unsubscribe. Setting VisualState or the message raises
 * OnChanged. Repaint can run directly, or be requested through FireRepaintRequest and then run by
 * Update on a later frame while the panel is visible.
 */
using System;
using System.Runtime.CompilerServices;
using aux;
using iGUI;
using ui.common;
using UnityEngine;

[RequireComponent(typeof(iGUIElement))]
public abstract class CommonIntegrationPanelController : MonoBehaviour
{
    #region Public
    /// <summary>
    /// Raised whenever VisualState changes or any message text is assigned.
    /// IntegrationsTabController hooks its own Repaint here.
    /// </summary>
    public event Action OnChanged;

    public bool IsVisible
    {
        get
        {
            return iGUIHelper.IsVisible(holder);
        }
    }

    /// <summary>
    /// Only sets a flag. Update runs the repaint on a frame when the panel is visible, and the flag
    /// stays set while it is hidden.
    /// </summary>
    protected void FireRepaintRequest()
    {
        doesNeedRepaint = true;
    }

    /// <summary>
    /// Maps the state to the four groups: LoggedIn shows user info and logout, LoggedOutInProgress
    /// shows user info and its progress group, and LoggedOut shows login. LoginInProgress and None
    /// hide all four. It needs Start to have cached the holder.
    /// </summary>
    public virtual void Repaint()
    {
        userInfoGroup.enabled = VisualState == VisualStateEnum.LoggedIn || VisualState == VisualStateEnum.LoggedOutInProgress;
        logoutElement.enabled = VisualState == VisualStateEnum.LoggedIn;
        loggedOutInProgressGroup.enabled = VisualState == VisualStateEnum.LoggedOutInProgress;
        loginElement.enabled = VisualState == VisualStateEnum.LoggedOut; 

        // A non-empty message replaces the description with the message element, which uses the
        // colour and font style chosen by ErrorMessage or InfoMessage.
        var active = !string.IsNullOrEmpty(Message);
        descriptionElement.enabled = !active;
        infoMessageElement.enabled = active;

        infoMessageElement.Title = Message;
        infoMessageElement.LabelColor = this.messageColor;
        infoMessageElement.Style.fontStyle = this.messageFontStyle;

        holder.refreshRect();
    }
    #endregion

    #region Internal
    protected enum VisualStateEnum
    {
        /// <summary>
        /// The field starts at None, so the first assignment of any real state counts as a change.
        /// </summary>
        None = -1,
        LoggedOut,
        LoginInProgress,
        LoggedIn,
        LoggedOutInProgress
    }

    protected abstract void Subscribe();

    protected abstract void Unsubscribe();

    protected abstract void LoginHandler();

    protected abstract void LogoutHandler();

    protected VisualStateEnum VisualState
    {
        get => this._visualState;
        set
        {
            // Re-assigning the same state is a no-op and keeps the current message.
            if (_visualState == value) return;
            _visualState = value;

            // ResetMessage goes through the Message setter, which raises OnChanged itself.
            // Subscribers are therefore notified once for the cleared message and once more on the
            // next line.
            ResetMessage();
            FireOnChanged();
        }
    }

    private void FireOnChanged()
    {
        if (OnChanged != null) OnChanged();
    }

    /// <summary>
    /// The holder's order as it was in Start. Reordering adds offsets to this value, so the base is
    /// never lost.
    /// </summary>
    public int BaseOrder { get => _order; }

    public int Order
    {
        get => holder.order;
        set => holder.order = value;
    }

    public abstract void Fetch();

    public bool IsLogged { get => VisualState == VisualStateEnum.LoggedIn; }

    public float Height { get => holder.rect.height; }

    [Header("Action group"), SerializeField]
    private Area loginElement;

    [SerializeField]
    private Area logoutElement;

    [SerializeField]
    private Area loggedOutInProgressGroup;

    [Header("User info"), SerializeField]
    private Area userInfoGroup;

    [SerializeField]
    protected Element emailElement;

    [Header("Info group"), SerializeField]
    protected Element descriptionElement;

    [SerializeField]
    private Color defaultMessageColor = Color.yellow;

    [SerializeField]
    private Color infoMessageColor = Color.gray;


    [SerializeField]
    private Element infoMessageElement;

    [SerializeField]
    private FontStyle defaultMessageFontStyle;

    [SerializeField]
    private FontStyle infoMessageFontStyle = FontStyle.Italic;

    private bool doesNeedRepaint = false;

    private VisualStateEnum _visualState = VisualStateEnum.None;

    private int _order;

    private iGUIElement holder;

    private Color messageColor;
    
    private FontStyle messageFontStyle;
    
    private string messageSilence;

    private void Start()
    {
        // The holder must be cached before Repaint, Order, Height or IsVisible are used. Subscribe
        // runs last, after both buttons are wired.
        holder = GetComponent<iGUIElement>();
        this._order = holder.order;

        loginElement.clickCallback += LoginHandler;
        logoutElement.clickCallback += LogoutHandler;

        Subscribe();
    }

    private void OnDestroy()
    {
        Unsubscribe();
    }

    private void Update()
    {
        if (!IsVisible)
        {
            return;
        }

        if (doesNeedRepaint)
        {
            Repaint();
            // The flag is cleared only after Repaint finishes, so a hidden panel keeps its pending
            // repaint.
            doesNeedRepaint = false;
        }
    }

    #endregion

    #region Message logic
    private string Message
    {
        get => this.messageSilence;
        // There is no equality check, so every assignment notifies listeners, even with unchanged
        // text.
        set
        {
            this.messageSilence = value;
            this.FireOnChanged();
        }
    }

    public string ErrorMessage
    {
        get => this.Message;
        set
        {
            this.messageColor = this.defaultMessageColor;
            this.messageFontStyle = this.defaultMessageFontStyle;
            this.Message = value;
        }
    }

    public string InfoMessage
    {
        get => this.Message;
        set
        {
            this.messageColor = this.infoMessageColor;
            this.messageFontStyle = this.infoMessageFontStyle;
            this.Message = value;
        }
    }

    public void ResetMessage()
    {
        Message = string.Empty;
    }

    /// <summary>
    /// The title is ignored. Warnings are routed here too, so they share the error colour and
    /// style.
    /// </summary>
    private void ReceiveError(string message, string title)
    {
        ErrorMessage = message;
    }

    private void ReceiveInformation(string message, string title)
    {
        InfoMessage = message;
    }

    /// <summary>
    /// Every subscription made here is mirrored by UnSubscribeTrace, so the two must be called in
    /// pairs.
    /// </summary>
    private void SubscribeTrace()
    {
        Trace.ErrorReceiver += ReceiveError;
        Trace.WarningReceiver += ReceiveError;
        Trace.InformationReceiver += ReceiveInformation;
    }

    private void UnSubscribeTrace()
    {
        Trace.ErrorReceiver -= ReceiveError;
        Trace.WarningReceiver -= ReceiveError;
        Trace.InformationReceiver -= ReceiveInformation;
    }
        
        
    #endregion
}
