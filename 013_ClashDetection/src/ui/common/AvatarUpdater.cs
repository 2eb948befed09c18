/*
 * Keeps an avatar element's image, tooltip and optional online toggle up to date. The image
 * follows AccountController avatar changes only while the component is enabled, while connection
 * and ticket handlers stay attached from Start until destroy. Each ticket change re-reads the
 * current user to set the tooltip. Images pass through TextureCache so every image set here gets a
 * Use and is later released with an UnUse.
 */
using UnityEngine;
using amazon.lib;
using aux;
using Daltalia.Localization;
using vim;
using services;

namespace ui.common
{
  [RequireComponent (typeof (Element))]
  public sealed class AvatarUpdater : MonoBehaviour
  {
    [SerializeField]
    ToggleButton onlineIndicator;
    
    Element avatar;
    void Awake ()
    {
      avatar = GetComponent<Element> ();
    }
    void Start ()
    {
      UpdateAvatar (AccountController.Instance.Avatar);
      
      // The handler is subscribed even without an indicator; it checks for null itself.
      Web.OnConnectionChanged += HandleOnConnectionChanged;
      if (onlineIndicator != null)
      {
        HandleOnConnectionChanged (Web.LastConnected);
      }
      
      RevisionControl.Instance.TicketChanged += HandleOnTicketChanged;
      HandleOnUserChanged ();
    }
    void HandleOnTicketChanged (ITicket ticket)
    {
      HandleOnUserChanged ();
    }
    void HandleOnUserChanged ()
    {
      if (UserInfo.CurrentUser == null)
      {
        // With no user the tooltip falls back to the localized "Log In" text.
        avatar.Tooltip = LocalizationImpl.Instance.Localize ("Log In", avatar.FullName);
        return;
      }
      avatar.Tooltip = UserInfo.CurrentUser.FullName;
    }
    void HandleOnConnectionChanged (bool online)
    {
      if (onlineIndicator != null)
        onlineIndicator.CurrentState = online ? 1 : 0;
    }
    void OnEnable ()
    {
      // Avatar updates are attached on enable and detached on disable, so a disabled avatar keeps
      // its last image.
      if (AccountController.Instance != null)
        AccountController.Instance.AvatarWasChanged += UpdateAvatar;
    }
    void OnDisable ()
    {
      if (AccountController.Instance != null)
        AccountController.Instance.AvatarWasChanged -= UpdateAvatar;
    }
    void OnDestroy ()
    {
      Web.OnConnectionChanged -= HandleOnConnectionChanged;
      if (RevisionControl.Instance != null)
        RevisionControl.Instance.TicketChanged -= HandleOnTicketChanged;
    }
    void UpdateAvatar (Texture image)
    {
      // The previous image is released from TextureCache before being replaced.
      if (avatar.Image != null)
      {
        TextureCache.UnUse (avatar.Image);
      }
      
      // A texture that is not a Texture2D becomes null here, which clears the avatar image.
      avatar.Image = image as Texture2D;

      if (avatar.Image != null)
      {
        TextureCache.Use (avatar.Image);
      }
    }
  }
}
