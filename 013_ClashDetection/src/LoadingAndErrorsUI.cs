/*
 * Switches a panel between a progress view and a message view, and fills the message with a typed
 * warning, error or info text plus up to three buttons. The message component and the extra action
 * button are built from prefabs under messageContainer the first time they are read. Each public
 * Show method first calls ToggleContainers, which records whether a message is shown and refreshes
 * the extra action button, and then refreshes the message text and buttons. Changing the message
 * type recolours the extra action button. An extra action set with SetExtraAction appears below
 * the message only while the message view is active.
 */
using cde;
using cde.messageBox;
using loader;
using UnityEngine;
using UserText = aux.UserText;

public class LoadingAndErrorsUI : MonoBehaviour
{
    [SerializeField]
    private MessageComponent messageComponentPrefab;
    [SerializeField]
    private float messageWidth;
    [SerializeField]
    private float messageMaxHeight;
    
    [SerializeField]
    private GameObject messageContainer;
    [SerializeField]
    private GameObject progressContainer;
    [SerializeField]
    private ExtraActionButton extraActionButtonPrefab;

    private IMessageComponent _messageComponent;
    /// <summary>
    /// Created and initialised on first read in embedded mode with a centred (0.5, 0.5) anchor
    /// vector and the serialized width and max height; later reads reuse the same instance.
    /// </summary>
    private IMessageComponent messageComponent
    {
        get
        {
            if (_messageComponent == null)
            {
                _messageComponent = Instantiate(messageComponentPrefab, messageContainer.transform);
                _messageComponent.Init(MessageComponent.DisplayMode.Embedded, messageWidth, messageMaxHeight, new Vector2(0.5f, 0.5f));
            }
            return _messageComponent;
        }
    }
    
    private IExtraActionButton _extraActionButtonFassad;
    /// <summary>
    /// Instantiated on first read under the message container; unlike the message component it gets
    /// no Init call.
    /// </summary>
    private IExtraActionButton extraActionButtonFassad
    {
        get
        {
            if (_extraActionButtonFassad == null)
            {
                _extraActionButtonFassad = Instantiate(extraActionButtonPrefab, messageContainer.transform);
            }
            return _extraActionButtonFassad;
        }
    }

    /// <summary>
    /// Null means there is no extra action, and ShowExtraAction then hides the button.
    /// </summary>
    private MessageComponent.ButtonConfig extraActionConfig;
    private MessageComponent.MessageType _currentMessageType;
    private bool displayingMessage = false;
    /// <summary>
    /// The setter returns early on an equal value, so the button colour is only recomputed when the
    /// type actually changes.
    /// </summary>
    private MessageComponent.MessageType currentMessageType
    {
        get { return _currentMessageType; }
        set
        {
            if (_currentMessageType == value)
                return;
            _currentMessageType = value;
            UpdateExtraActionButtonStyle();
        }
    }
    
    void Awake()
    {
        // Only logs the problem; execution continues, and the lazy getters still try to
        // instantiate these prefabs later.
        if (extraActionButtonPrefab == null || messageComponentPrefab == null)
        {
            Debug.LogError("prefabs missing");
        }
    }

	/// <summary>
	/// Hides the message container, shows progress, and through ToggleContainers also hides the
	/// extra action button.
	/// </summary>
	public void ShowLoadingState()
    {
        ToggleContainers(message: false);
    }

    public void ShowBodyNull()
    {
        ToggleContainers(message: true);
        ShowUpdateMessage(
            MessageComponent.MessageType.Warning,
            Helper.SheetError_BodyNull());
    }

    /// <summary>
    /// Retry fills the first button slot; the open-cache button fills the second only when
    /// openCache is non-null, otherwise that slot is passed as null.
    /// </summary>
    public void ShowOffline(System.Action retry, System.Action openCache = null)
    {
        ToggleContainers(message: true);
        ShowUpdateMessage(
            MessageComponent.MessageType.Warning,
            Helper.DownloadFileError_Offline(),
            new MessageComponent.ButtonConfig(UserText.Retry, retry),
            TryGetCacheConfig(openCache));
    }

    public void ShowServerError(System.Action retry, System.Action openCache = null)
    {
        ToggleContainers(message: true);
        ShowUpdateMessage(
            MessageComponent.MessageType.Error,
            Helper.DownloadFileError_Server(),
            new MessageComponent.ButtonConfig(UserText.Retry, retry),
            TryGetCacheConfig(openCache));
    }

    /// <summary>
    /// Shows no buttons, so the message offers no action of its own.
    /// </summary>
    public void ShowUnexpectedError(string extraReason = null)
    {
        ToggleContainers(message: true);
        ShowUpdateMessage(
            MessageComponent.MessageType.Error,
            Helper.DownloadFileError_Unexpected(optionalExtraReason: extraReason));
    }

    public void ShowLogin(NN<ICde> cde, System.Action login, System.Action openCache = null)
    {
        ToggleContainers(message: true);
        ShowUpdateMessage(
            MessageComponent.MessageType.Info,
            Helper.DownloadFileError_NoLogin(cde),
            new MessageComponent.ButtonConfig(UserText.LogInTitle, login),
            TryGetCacheConfig(openCache));
    }

    public void ShowNoAccess(System.Action retry, System.Action openCache = null)
    {
        ToggleContainers(message: true);
        ShowUpdateMessage(
            MessageComponent.MessageType.Error,
            Helper.DownloadFileError_NoAccess(),
            new MessageComponent.ButtonConfig(UserText.Retry, retry),
            TryGetCacheConfig(openCache));
    }

    /// <summary>
    /// Takes effect at once: the button is shown only if the message view is currently active, and
    /// passing null hides it.
    /// </summary>
    public void SetExtraAction(MessageComponent.ButtonConfig newExtraActionConfig)
    {
        extraActionConfig = newExtraActionConfig;
        ShowExtraAction(displayingMessage);
    }

    /// <summary>
    /// Reading the button property creates the button if needed, and positioning it reads the
    /// message rect, which also creates the message component. When hidden by the visible flag, the
    /// button is still refreshed and repositioned.
    /// </summary>
    private void ShowExtraAction(bool visible)
    {
        if (extraActionConfig == null)
        {
            this.extraActionButtonFassad.SetVisible(false);
            return;
        }

        this.extraActionButtonFassad.SetVisible(visible);
        this.extraActionButtonFassad.Refresh(extraActionConfig);
        this.extraActionButtonFassad.SetPositionBellow(
            msgRect: messageComponent.GetRectTransform());
    }

    /// <summary>
    /// Takes the colour from the message component for the current type, so this also creates the
    /// message component on first use.
    /// </summary>
    private void UpdateExtraActionButtonStyle()
    {
        var color = messageComponent.GetMessageTypeColor(currentMessageType);
        this.extraActionButtonFassad.UpdateColorStyle(color);
    }

    /// <summary>
    /// The type is set first so the extra action button is recoloured before the message itself is
    /// refreshed.
    /// </summary>
    private void ShowUpdateMessage(
        MessageComponent.MessageType newMessageType,
        string messageText,
        MessageComponent.ButtonConfig btnConfig1 = null,
        MessageComponent.ButtonConfig btnConfig2 = null,
        MessageComponent.ButtonConfig btnConfig3 = null)
    {
        currentMessageType = newMessageType;
        messageComponent.Refresh(currentMessageType, messageText, btnConfig1, btnConfig2, btnConfig3);
    }

    /// <summary>
    /// displayingMessage is stored before ShowExtraAction so the extra button's visibility matches
    /// the container that was just activated.
    /// </summary>
    private void ToggleContainers(bool message)
    {
        this.displayingMessage = message;
        messageContainer.SetActive(displayingMessage);
        progressContainer.SetActive(!displayingMessage);
        ShowExtraAction(displayingMessage);
    }

    /// <summary>
    /// Returns null when openCache is null, which leaves that button slot empty like the unused
    /// default slots.
    /// </summary>
    private static MessageComponent.ButtonConfig TryGetCacheConfig(System.Action openCache)
    {
        MessageComponent.ButtonConfig cacheConfig = null;
        if (openCache != null)
        {
            cacheConfig = new MessageComponent.ButtonConfig(UserText.OpenFileCache, openCache);
        }
        return cacheConfig;
    }
}
