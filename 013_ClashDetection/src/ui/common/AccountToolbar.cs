/*
 * Keeps the account toolbar in step with the signed-in user, the current region and the connection
 * state, and routes its drop-down menu clicks. Start either shuts the toolbar down for
 * consolidated builds or wires the combo box menu and subscribes Refresh to language, connection
 * and ticket changes. Refresh is the single place that writes the user title, tooltip, region
 * label and online indicator state. Opening the menu with no current user collapses it and shows
 * the sign-in screen instead.
 */
using iGUI;
using UnityEngine;
using amazon.lib;
using aux;
using config;
using ui.screens;
using Daltalia.Localization;
using vim;

namespace ui.common
{
  [RequireComponent (typeof (ComboBox))]
  public sealed class AccountToolbar : MonoBehaviour
  {
    #region IN
    [SerializeField]
    Element userTitleElement;
    [SerializeField]
    Element regionNameElement;
    [SerializeField]
    MultistateButton onlineIndicatorElement;
    #endregion
    ComboBox comboBox;
    void Awake ()
    {
      comboBox = GetComponent<ComboBox> ();
    }
    void Start ()
    {
      // In a consolidated build the menu and user widgets are hidden and the component disables
      // itself before any handler is attached, so Refresh never runs there.
      var isBinaryConsolidated = StartupSettings.IsBinaryConsolidated;
      
      if (isBinaryConsolidated)
      {
        comboBox.gameObject.SetActive (false);
        if (userTitleElement != null)
          userTitleElement.setEnabled (false);
        
        if (onlineIndicatorElement != null)
          onlineIndicatorElement.setEnabled (false);
      }
      
      enabled = !isBinaryConsolidated;
      if (!enabled)
        return;

      // Item 0 opens the profile screen; any other id is treated as logout, so new menu items need
      // their own id check here.
      comboBox.Items.OnItemWasClicked += id => {
        if (id == 0)
        {
          // edit profile
          Singleton<ProfileScreen>.Instance.Minimized = false;
        }
        else
        {
          // logout region
          RevisionControl.Instance.LogoutWithSyncQuestion ();
        }
      };
      comboBox.Items.Holder.clickCallback += () => comboBox.Expanded = false;
      // Expanding is only allowed with a signed-in user; otherwise the menu closes again and the
      // sign-in screen is shown.
      comboBox.OnExpandedChanged += expanded => {
        if (!expanded)
        {
          return;
        }
        
        if (UserInfo.CurrentUser != null)
        {
          return;
        }
        
        comboBox.Expanded = false;
        LoginScreen.Instance.Show (LoginScreen.InternalVisibilityState.SignIn);
      };
      
      LocalizationImpl.Instance.OnLanguageWasChanged += Refresh;
      ConnectionStatusMonitor.Instance.OnConnectionChanged += Refresh;
      
      RevisionControl.Instance.TicketChanged += ticket => Refresh ();
      
      Refresh ();
    }
    NetworkControl net
    {
      get
      {
        return Singleton<NetworkControl>.Instance;
      }
    }
    void Refresh ()
    {
      var user = UserInfo.CurrentUser;
      
      if (userTitleElement != null)
      {
        // Shows the first name plus the last-name initial, e.g. "Anna" and "Smith" give "Anna S";
        // an empty last name gives just "Anna".
        userTitleElement.Title = user == null ? UserText.LogInTitle : 
          (string.IsNullOrEmpty (user.LastName) ? 
             user.FirstName : user.FirstName + " " + user.LastName[0]);
        userTitleElement.Tooltip = user == null ? UserText.LogInTitle : 
          user.FullName;
      }
      
      if (regionNameElement != null)
      {
        // An empty label is shown when no region is set.
        regionNameElement.Title = RevisionControl.Instance.Region != null ? RevisionControl.Instance.Region.id : string.Empty;
      }
      
      if (onlineIndicatorElement != null)
      {
        var connected = ConnectionStatusMonitor.sIsConnected;
        var lastConnected = ConnectionStatusMonitor.sLastConnected;
        
        // States: 2 when connected now and before, 1 when the connection was lost, 0 when it
        // stayed offline; connected now but not before is logged and shown as 0.
        if (connected && lastConnected)
        {
          onlineIndicatorElement.CurrentState = 2;
        }
        else if (!connected && lastConnected)
        {
          onlineIndicatorElement.CurrentState = 1;
        }
        else if (!connected && !lastConnected)
        {
          onlineIndicatorElement.CurrentState = 0;
        }
        else
        {
          Debug.LogError ("unexpected connection state");
          onlineIndicatorElement.CurrentState = 0;
        }
      }
    }
  }
}
