/*
 * Dialog for editing the proxy configuration held in Web.ProxySettings. Show copies the current
 * settings into the toggle and text fields. OK either turns the proxy off, or stores the entered
 * values and waits for Web.ApplyChangesAndCheck; meanwhile a busy indicator shows and the controls
 * are locked until OnRequestDone. finish is raised when either path completes successfully.
 * Separately, the static SaveProxyInPrefs and LoadProxyFromPrefs persist a ProxySetting in
 * PlayerPrefs and are installed into Web by SetLoadSaveImplementation.
 */
using System;
using System.Text.RegularExpressions;
using amazon.lib;
using iGUI;
using ui.common;
using ui.text;

using UnityEngine;
using static ralveto.Utils;

public class GUIProxySettings : MonoBehaviour
{
    
    /// <summary>
    /// Renaming any of these PlayerPrefs keys makes values saved under the old key unreadable.
    /// </summary>
    const string proxyKeyOn = "proxy_key_on";
    const string proxyKeyHost = "proxy_key_host";
    const string proxyKeyPort = "proxy_key_port";
    const string proxyKeyBypass = "proxy_key_bypass";
    const string proxyKeyPassword = "proxy_key_password";
    const string proxyKeyUserName = "proxy_key_username";
    const string proxyKeyUpdated = "proxy_key_upadated";
    
    /// <summary>
    /// The container's enabled flag serves as the dialog's visibility state.
    /// </summary>
    public bool IsVisible { get {return container.enabled;} }

    [SerializeField] iGUIContainer container;
    [SerializeField] ToggleButton useProxySettingsButton;

    [Space][SerializeField] Area addressGroup;
    [SerializeField] TextControl addressInputElement;

    [Space][SerializeField] Area portGroup;
    [SerializeField] TextControl portInputElement;

    [Space][SerializeField] Area loginGroup;
    [SerializeField] TextControl loginInputElement;

    [Space][SerializeField] Area passwordGroup;
    [SerializeField] TextControl passwordInputElement;
    
    [Space][SerializeField] Element indicator;
    [SerializeField] Element errorMessage;
    [SerializeField] Element okButton;

    /// <summary>
    /// Starts with an empty handler, so finish() can be raised without a null check.
    /// </summary>
    public event Action finish = () => {};

    
    void Awake()
    {
        okButton.clickCallback += HandleOkCallback;
        useProxySettingsButton.clickCallback += HandleSwitchClick;
        useProxySettingsButton.CurrentStateChanged += HandleSwitchChanged;

        portInputElement.ShouldChangeValue += HandleShouldChangePortValue;
    }

    /// <summary>
    /// Veto for port edits: a new value is accepted only if it is empty or all decimal digits.
    /// "8080" passes, while "80a" and "-1" are rejected.
    /// </summary>
    bool HandleShouldChangePortValue(string arg1, string arg2)
    {
        if(string.IsNullOrEmpty(arg2))
            return true;
        return Regex.IsMatch( arg2 , @"^\d+$");
    }

    public void Show()
    {
        LoadSettings();
        container.enabled = true;
        ToggleIndicatorAndOk(true);
        errorMessage.enabled = false;
    }

    public void Hide()
    {
        container.enabled = false;
        ToggleIndicatorAndOk(true);
    }

    /// <summary>
    /// The click flips the toggle. When the toggle turns on (state 1), the fields are refilled from
    /// the current settings, which discards unsaved edits.
    /// </summary>
    void HandleSwitchClick()
    {
        useProxySettingsButton.Toggle();
        if(useProxySettingsButton.CurrentState == 1)
            LoadTextFields();
    }

    /// <summary>
    /// Field enablement follows every state change of the toggle, including the one set by
    /// LoadSettings.
    /// </summary>
    void HandleSwitchChanged(int enableTextFields)
    {
        ToggleTextFields(enableTextFields == 1);
    }

    void ToggleTextFields(bool enableTextFields)
    {
        addressGroup.Passive = !enableTextFields;
        portGroup.Passive = !enableTextFields;
        loginGroup.Passive = !enableTextFields;
        passwordGroup.Passive = !enableTextFields;
    }

    /// <summary>
    /// Unlike ToggleTextFields, this also locks the on/off toggle while a check is in flight.
    /// </summary>
    void ToggleControlsPassive(bool bReadonly)
    {
        useProxySettingsButton.Passive = bReadonly;
        addressGroup.Passive = bReadonly;
        portGroup.Passive = bReadonly;
        loginGroup.Passive = bReadonly;
        passwordGroup.Passive = bReadonly;
    }

    void HandleOkCallback()
    {
        errorMessage.enabled = false;

        DorviLin.ViewerMaster.Instance?.RequestUploaderStop(false, ()=>{});
        
        if(useProxySettingsButton.CurrentState == 1)
        {
            ToggleIndicatorAndOk(false);
            ToggleControlsPassive(true);

            int port ;
            // An empty port, or one beyond int.MaxValue, falls back to 0.
            if(!int.TryParse(portInputElement.Value , out port))
                port = 0;
            
            // Replaces the whole setting. BypassOnLocal and updated are not assigned here.
            Web.ProxySettings = new ProxySetting
            {
                IsOn = (useProxySettingsButton.CurrentState == 1),
                host = addressInputElement.Value,
                port = port,
                UserName = loginInputElement.Value,
                Password = passwordInputElement.Value
            };
            
            Web.ApplyChangesAndCheck(OnRequestDone);

        }
        else // Turn off proxy settings
        {
            // The result passed to the callback is not inspected; finish fires whatever
            // TurnProxyOff reports.
            Web.TurnProxyOff( (res) =>
                {
                    finish();
                } ) ;
        }
    }

    void ToggleIndicatorAndOk(bool okVisible)
    {
        okButton.enabled = okVisible;
        indicator.enabled = !okVisible;
    }

    /// <summary>
    /// Restores the OK button and unlocks the controls in every case. Only Result.OK raises finish;
    /// any other result leaves the dialog open with the error shown.
    /// </summary>
    void OnRequestDone(Result result)
    {
        bool success = result == Result.OK;
        ToggleIndicatorAndOk(true);
        ToggleControlsPassive(false);
        if(success)
        {
            finish();
        }
        else
        {
            errorMessage.enabled = true;
        }
    }

    

    void LoadSettings()
    {
        bool isProxyOn = Web.ProxySettings.IsOn ;
        useProxySettingsButton.CurrentState = (isProxyOn ? 1 : 0) ;
        
        LoadTextFields();
        
        ToggleTextFields(isProxyOn);
    }

    void LoadTextFields ()
    {
        addressInputElement.Value = StringOrEmpty( Web.ProxySettings.host );
        // A port of 0 appears as "0", not as an empty field.
        portInputElement.Value = Web.ProxySettings.port.ToString();
        loginInputElement.Value = StringOrEmpty( Web.ProxySettings.UserName );
        passwordInputElement.Value = StringOrEmpty( Web.ProxySettings.Password );
    }

    static void SaveProxyInPrefs(ProxySetting settings)
    {
        PlayerPrefs.SetInt(proxyKeyOn, (settings.IsOn)?1:0);
        PlayerPrefs.SetString(proxyKeyHost, settings.host);
        PlayerPrefs.SetInt(proxyKeyPort, settings.port);
        PlayerPrefs.SetInt(proxyKeyBypass, (settings.BypassOnLocal)?1:0);
        PlayerPrefs.SetString(proxyKeyPassword, settings.Password);
        PlayerPrefs.SetString(proxyKeyUserName, settings.UserName);
        PlayerPrefs.SetString(proxyKeyUpdated, settings.updated.ToString());
    }
    
    /// <summary>
    /// Missing keys read as 0 or an empty string, so nothing saved means the proxy is off. An
    /// unparsable update time becomes new DateTime().
    /// </summary>
    static ProxySetting LoadProxyFromPrefs()
    {
        ProxySetting result = default(ProxySetting);
        result.IsOn = (PlayerPrefs.GetInt(proxyKeyOn,0) == 1) ;
        result.host = PlayerPrefs.GetString(proxyKeyHost) ;
        result.port = PlayerPrefs.GetInt(proxyKeyPort) ;
        result.BypassOnLocal = (PlayerPrefs.GetInt(proxyKeyBypass) == 1) ;
        result.Password = PlayerPrefs.GetString(proxyKeyPassword) ;
        result.UserName = PlayerPrefs.GetString(proxyKeyUserName) ;
        
        DateTime updated;
        if(DateTime.TryParse( PlayerPrefs.GetString(proxyKeyUpdated) , out updated ))
        {
            result.updated = updated;
        }
        else
        {
            result.updated = new DateTime();
        }
        return result;
    }

    public static void SetLoadSaveImplementation()
    {
        Web.WriteProxySettingFunc = GUIProxySettings.SaveProxyInPrefs;
        Web.ReadProxySettingFunc = GUIProxySettings.LoadProxyFromPrefs;
    }
    
    string StringOrEmpty(string str)
    {
        return str ?? string.Empty;
    }

}
