/*
 * Manages the profile tab. It loads the user's name, email, email preference and avatar from
 * RevisionControl into fields, and saves the edited values back. It also lets developers switch
 * between two server configurations. Initialize wires the buttons and reads the current server
 * mode, and Refresh reloads data whenever the holder is enabled. The s-prefixed fields hold the
 * last loaded or saved values, and saving sends only what differs from them. The avatar is
 * uploaded after the profile edit succeeds, and the URL the server returns becomes the stored
 * avatar.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using amazon.lib;
using aux;
using iGUI;
using ui.common;
using UnityEngine;
using static ralveto.Utils;
using Debug = UnityEngine.Debug;

[Serializable]
public sealed class ProfileTabController
{
    #region Public
    #region ServerModeEnum
    /// <summary>
    /// The numeric values double as radio-group item ids: Stage is 0 and Production is 1.
    /// </summary>
    public enum ServerModeEnum
    {
        None = -1,
        Stage = 0,
        Production = 1,
    }
    #endregion

    public void Refresh()
    {
        if (!IsVisible)
        {
            return;
        }

        ClearAllMessages();

        bool isFTT = false, isSlave = false;
        string websiteUrl = null;
        // The ref fields are overwritten with the server's values. On failure the fields keep
        // their previous content.
        if (amazon.lib.RevisionControl.UserData(ref sEmail, ref sFirstname, ref sLastname, ref sAvatar, ref receiveEmails, ref isFTT, ref isSlave, ref websiteUrl) == Result.OK)
        {
            firstNameField.SetText(sFirstname);
            lastNameField.SetText(sLastname);
            emailField.SetText(sEmail);
            receiveEmailsTgl.CurrentState = receiveEmails ? 1 : 0;

            RefreshImg(sAvatar);
            // Starts with no pending avatar change, so saving does not re-upload the current
            // avatar.
            sNewAvatar = sAvatar;
        }

        emailField.Toggle(false);
        saveProfile.Blocked = ! Web.LastConnected;

        // None casts to -1, which does not match either radio item id.
        serverModeGroup.SelectedItem = (int)ServerMode;
        saveProfile.Blocked = !Web.LastConnected;
        changeAvatarBtn.Blocked = !Web.LastConnected;
    }

    private void RefreshImg(string path)
    {
        if (!string.IsNullOrEmpty(path))
        {
            // Downloads the image asynchronously, and SetPreview receives the texture. An empty
            // path passes null straight away.
            ProjectHelper.RequestToDownloadImage(path, true, FilterMode.Point, SetPreview);
        }
        else
        {
            SetPreview(null);
        }
    }

    private void SetPreview(Texture texture)
    {
        TextureCache.RefreshGameObjectTexture(img, texture, defaultTex);
    }

    public void ResetMessage()
    {
        ClearAllMessages();
    }

    public void Initialize(iGUIElement _holder)
    {
        holder = _holder;

        // The server-mode selector is enabled only in debug builds or in the editor.
        serverModeGroup.Holder.setEnabled(Debug.isDebugBuild || UnityEngine.Application.isEditor);
        logout.clickCallback += () => Singleton<RevisionControl>.Instance.LogoutWithSyncQuestion();
        receiveEmailsTgl.clickCallback += () => receiveEmailsTgl.Toggle();
        saveProfile.clickCallback += SaveProfileClick;
        this.changeAvatarBtn.clickCallback += this.PickAvatar;

        // The avatar button is enabled only in standalone Windows or macOS players and in the
        // editor.
        this.changeAvatarBtn.enabled = Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.OSXPlayer || Application.isEditor;

        // The clicked item id is cast back to the enum and goes through the ServerMode setter,
        // which may quit the application.
        serverModeGroup.OnItemWasClicked += (long id) => { ServerMode = (ServerModeEnum)(int)id; };
        // Assigns the backing field directly, so reading the mode at startup changes no folder,
        // refreshes nothing and cannot quit.
        this._serverMode = DetermineServerMode();

        ClearAllMessages();
    }
    #endregion

    #region Internal
    [SerializeField]
    private Element logout;

    [SerializeField]
    private Element saveProfile;

    [SerializeField]
    private Element changeAvatarBtn;

    [SerializeField]
    private Texture2D defaultTex;

    [SerializeField]
    private iGUIImage img;

    [SerializeField]
    private ProfileTextField firstNameField;

    [SerializeField]
    private ProfileTextField lastNameField;

    [SerializeField]
    private ProfileTextField emailField;

    [SerializeField]
    private ToggleButton receiveEmailsTgl;

    [SerializeField]
    private Element errorProfile;

    [SerializeField]
    private Element saveSuccessProfile;

    [SerializeField]
    private RadioGroup serverModeGroup;

    private iGUIElement holder;
    private string sNewAvatar = string.Empty;
    private string sEmail;
    private string sFirstname;
    private string sLastname;
    private string sAvatar;
    private bool receiveEmails;
    private ServerModeEnum _serverMode = ServerModeEnum.None;

    /// <summary>
    /// Reads the holder stored by Initialize, so calling Refresh before Initialize would have no
    /// holder to check.
    /// </summary>
    private bool IsVisible
    {
        get
        {
            return this.holder.enabled;
        }
    }

    private void PickAvatar()
    {
        Singleton<AttachPictureWindow>.Instance.BeginInvoke(this.GetAvatar, AttachPictureWindow.FilterMode.PICTURE);
    }

    private void GetAvatar(bool result, string path)
    {
        // A cancelled or empty pick leaves the pending avatar unchanged.
        if (!result || string.IsNullOrEmpty(path))
        {
            return;
        }

        // Only the preview changes here. The file is uploaded on the next successful save, and
        // only if this path differs from the stored avatar.
        this.sNewAvatar = path;
        var img = TextureHelper.CreateFromBytes(File.ReadAllBytes(path), "ProfileScreen", false, false, false, FilterMode.Bilinear, TextureWrapMode.Repeat);
        SetPreview(img);
    }




    private void SaveProfileClick()
    {
        ClearAllMessages();

        var email = emailField.Value;
        var firstname = firstNameField.Value;
        var lastname = lastNameField.Value;


        // A field counts as changed when it differs from the stored value or is blank or too
        // short. This way an unchanged but invalid value still reaches its length check below. For
        // example, a stored first name "A" left as is triggers "too short". The email is
        // considered only when its field is editable.
        bool needUpdateEmail = !emailField.IsReadOnly() && (!string.Equals(sEmail, email) || iGUIHelper.IsNullOrWhiteSpace(email) || email.Length < 3);
        bool needUpdateFirstName = !string.Equals(sFirstname, firstname) || (iGUIHelper.IsNullOrWhiteSpace(firstname) || firstname.Length < 2);
        bool needUpdateLastName = !string.Equals(sLastname, lastname) || (iGUIHelper.IsNullOrWhiteSpace(lastname) || lastname.Length < 2);
        bool needUpdateAvatar = !string.Equals(sAvatar, sNewAvatar);
        // Null means the email preference was not changed. Otherwise it holds the new toggle
        // state.
        bool? receiveEmailsNewValue = receiveEmails == receiveEmailsTgl.IsOn ? (bool?)null : receiveEmailsTgl.IsOn;

        // Nothing to send: the method returns without any message.
        if (!(needUpdateEmail | needUpdateFirstName | needUpdateLastName | needUpdateAvatar | receiveEmailsNewValue.HasValue))
        {
            return;
        }

        // Checks run in the order email, first name, last name, and the first failure stops the
        // save with an error.
        if (needUpdateEmail)
        {
            if (iGUIHelper.IsNullOrWhiteSpace(email) || email.Length < 3) { Trace.Error(UserText.GetLocalizedString(@"The new email is too short.")); return; }
        }

        if (needUpdateFirstName)
        {
            if (iGUIHelper.IsNullOrWhiteSpace(firstname) || firstname.Length < 2) { Trace.Error(UserText.GetLocalizedString(@"The first name is too short.")); return; }
        }

        if (needUpdateLastName)
        {
            if (iGUIHelper.IsNullOrWhiteSpace(lastname) || lastname.Length < 2) { Trace.Error(UserText.GetLocalizedString(@"The last name is too short.")); return; }
        }

        Dictionary<string, string> serverMessages;
        // Names are sent together: if only the last name changed, the stored first name goes
        // along, and the reverse also holds. Unchanged email, both passwords, and an unchanged
        // preference are sent as null.
        ResultInfo result = amazon.lib.RevisionControl.UserEdit(null, null,
            needUpdateFirstName ? firstname : (needUpdateLastName ? sFirstname : null),
            needUpdateLastName ? lastname : (needUpdateFirstName ? sLastname : null),
            needUpdateEmail ? email : null, receiveEmailsNewValue, out serverMessages);

        string error = null;
        if (result.res == Result.OK)
        {
            // it is important first send avatar to server and only after get it back
            // instead of uploading same file which we already have
            if (needUpdateAvatar)
            {
                if (amazon.lib.RevisionControl.UserAvatarUpload(sNewAvatar) == Result.OK)
                {
                    // The out string named error receives the server's avatar value on success.
                    // That value replaces both the stored and the pending avatar.
                    if (Web.GetAvatar(out error, out _, vim.UserInfo.CurrentUser.UserId).IsOk)
                    {
                        vim.UserInfo.CurrentUser.UpdateAvatar(error);
                        this.sAvatar = this.sNewAvatar = error;
                        Singleton<services.AccountController>.Instance.UpdateAvatar();
                    }
                    else
                    {
                        // A failed upload or fetch clears the flag, so the local user record is
                        // not given an avatar on the next step.
                        needUpdateAvatar = false;
                    }
                }
                else
                {
                    needUpdateAvatar = false;
                }
            }


            // Updates the cached current user. A null argument leaves the matching part as it was.
            vim.UserInfo.CurrentUser.Change(needUpdateFirstName ? firstname : null, needUpdateLastName ? lastname : null,
                needUpdateEmail ? email : null,
                needUpdateAvatar ? sNewAvatar : null);

            ShowProfileSavedMsg();
            // Makes the submitted field values the new stored baseline, so an immediate second
            // click finds nothing to send.
            update_profile();

            // Stores the current ticket and region again after a successful save.
            LastLoginSaver.Instance.SaveLastAuthentication(Singleton<RevisionControl>.Instance.Ticket, Singleton<RevisionControl>.Instance.Region);

            return;
        }


        if (serverMessages != null && serverMessages.Count > 0)
        {
            var sb = new System.Text.StringBuilder();

            bool hasContent = false;

            // Known field errors are joined with newlines in the order first name, last name,
            // email, password. Other keys are not included.
            if (serverMessages.ContainsKey(@"firstname"))
            {
                sb.Append(@"First Name: ");
                sb.Append(serverMessages[@"firstname"]);
                hasContent = true;
            }

            if (serverMessages.ContainsKey(@"lastname"))
            {
                if (hasContent)
                {
                    sb.Append("\n");
                }

                sb.Append(@"Last Name: ");
                sb.Append(serverMessages[@"lastname"]);
                hasContent = true;
            }

            if (serverMessages.ContainsKey(@"email"))
            {
                if (hasContent)
                {
                    sb.Append("\n");
                }

                sb.Append(@"Email: ");
                sb.Append(serverMessages[@"email"]);
                hasContent = true;
            }

            if (serverMessages.ContainsKey(@"password"))
            {
                if (hasContent)
                {
                    sb.Append("\n");
                }

                sb.Append(@"Password: ");
                sb.Append(serverMessages[@"password"]);
            }

            Trace.Error(sb.ToString());
            return;
        }

        // Used when the server returned no field messages.
        Trace.Error(result.info);
    }

    private void update_profile()
    {
        this.sFirstname = firstNameField.Value;
        this.sLastname = lastNameField.Value;
        this.sEmail = emailField.Value;
        this.receiveEmails = receiveEmailsTgl.IsOn;
        // Copies the pending avatar into the stored avatar, whether or not an upload happened
        // during this save.
        this.sAvatar = this.sNewAvatar;
    }

    #region ServerMode

    public ServerModeEnum ServerMode
    {
        get => this._serverMode;
        private set
        {
            if (this._serverMode == value)
            {
                return;
            }

            // None cannot be selected. It only marks an undetermined mode.
            if (value == ServerModeEnum.None)
            {
                return;
            }

            // prepare settings
            var pair = GetModeAndWorkingFolder(value);
            if (string.IsNullOrEmpty(pair.Value))
            {
                // Without a working folder for the target mode, a warning names the missing
                // setting and the mode stays unchanged.
                Trace.Warning(string.Format("Must specify '{0}' in registry!", value == ServerModeEnum.Stage ? @"StageWorkingFolder" : @"ProductionWorkingFolder"));
                return;
            }

            var oldMode = this._serverMode;
            // The mode is stored before Refresh runs, so the radio group shows the new selection.
            this._serverMode = value;

            SetWindowsWorkingFolder(pair.Value);
            GlobalConfig.SetSettingsMode(pair.Key);
            this.Refresh();

            // Quits only when an actual mode was already known. Switching from an undetermined
            // mode just applies the settings.
            if (oldMode == ServerModeEnum.None)
            {
                return;
            }

            if (Application.isEditor)
            {
                Trace.Warning(@"To apply new server mode relaunch game mode. Don't forget to kill DorviLin process.");
                return;
            }

            // In a player the new mode takes effect only after a restart, so the application quits
            // here.
            Application.Quit();
        }
    }

    private static KeyValuePair<GlobalConfig.Mode, string> GetModeAndWorkingFolder(ServerModeEnum to)
    {
        // A default pair has an empty folder, which the setter treats as "not configured".
        var ret = new KeyValuePair<GlobalConfig.Mode, string>();

        if (to == ServerModeEnum.None)
        {
            return ret;
        }

        // Stage maps to settings_local and Production to settings_testing. DetermineServerMode
        // applies the reverse mapping.
        var mode = (to == ServerModeEnum.Stage) ? GlobalConfig.Mode.settings_local : GlobalConfig.Mode.settings_testing;
        var folder = GlobalConfig.GetWindowsWorkingFolder(mode);

        if (string.IsNullOrEmpty(folder))
        {
            return ret;
        }

        return new KeyValuePair<GlobalConfig.Mode, string>(mode, folder);
    }

    private ServerModeEnum DetermineServerMode()
    {
        var mode = GlobalConfig.GetSettingsMode();

        ServerModeEnum res = ServerModeEnum.None;

        // Any other settings mode gives None.
        switch (mode)
        {
            case GlobalConfig.Mode.settings_testing:
                res = ServerModeEnum.Production;
                break;

            case GlobalConfig.Mode.settings_local:
                res = ServerModeEnum.Stage;
                break;
        }

        return res;
    }

    #endregion

    private void ShowProfileSavedMsg()
    {
        this.ClearAllMessages();
        this.saveSuccessProfile.enabled = true;
    }

    /// <summary>
    /// Shows the given error text and hides the success marker.
    /// </summary>
    public void SetProfileError(string s)
    {
        this.errorProfile.label.text = s;
        this.saveSuccessProfile.enabled = false;
    }

    private void ClearAllMessages()
    {
        this.errorProfile.label.text = string.Empty;
        this.saveSuccessProfile.enabled = false;
    }

    #endregion
}
