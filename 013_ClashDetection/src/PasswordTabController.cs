/*
 * Drives a password-change tab: three password inputs, a save button, a message line and a
 * two-factor status line. Input callbacks copy field text into private properties, and a property
 * change that differs from the control's value raises OnModelWasChanged. Initialize subscribes
 * Repaint to that event, so the event writes the model back into the controls. Saving validates
 * the inputs, sends old and new password through RevisionControl.UserEdit, and reports the result
 * as a message or through Trace. Initialize must run once before the tab is used.
 */
using aux;
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using ui.common;
using ui.text;
using UnityEngine;

[Serializable]
public sealed class PasswordTabController
{
    #region Public members
    public void Repaint()
    {
        // ValueSilent writes the stored passwords back into the controls. After a successful save
        // the stored passwords are empty, so this clears the fields.
        oldPassElement.ValueSilent = OldPassword;
        newPassElement.ValueSilent = NewPassword;
        confirmPassElement.ValueSilent = ConfirmPassword;

        messageElement.Title = this.messageSilence;
        messageElement.LabelColor = this.messageColor;

        // The confirmation group stays passive until the new password passes the restriction
        // pattern.
        confirmPassGroup.Passive = !IsNewPasswordCorrect;

        saveButton.Passive = !Web.LastConnected;

        // The status reads "enabled" only when a user record exists and its two-factor method is
        // non-empty. A null record or an empty method gives "disabled".
        string oText = this.UserInfo?.twoFactorMethod != null && this.UserInfo.twoFactorMethod.Length > 0 ? UserText.GetLocalizedString("Two-factor authentication is currently enabled") : UserText.GetLocalizedString("Two-factor authentication is currently disabled");
        tfaStateElement.Title = oText;
    }

    private amazon.lib.RevisionControl.UserDataInfo _userInfo;

    public amazon.lib.RevisionControl.UserDataInfo UserInfo
    {
        get => this._userInfo;
        set
        {
            // Compares references, not contents, so a new record object with equal data still
            // triggers a repaint.
            if (ReferenceEquals(this._userInfo, value))
            {
                return;
            }
            this._userInfo = value;
            this.FireOnModelChanged();
        }
    }

    public event Action OnModelWasChanged;

    private void FireOnModelChanged()
    {
        this.OnModelWasChanged?.Invoke();
    }
    #endregion

    #region Internal
    [Header("Password"), SerializeField]
    private TextControl oldPassElement;

    [SerializeField]
    private TextControl newPassElement;

    [SerializeField]
    private Area confirmPassGroup;

    [SerializeField]
    private TextControl confirmPassElement;

    [SerializeField]
    private Area saveButton;


    [Header("Message"), SerializeField]
    private Element messageElement;

    [Space, SerializeField]
    private Color defaultMessageColor = Color.yellow;

    [SerializeField]
    private Color infoMessageColor = Color.gray;

    [SerializeField]
    private Color strongInfoMessageColor = Color.red;


    [Header("Two factor authentification"), SerializeField]
    private Element tfaStateElement;

    [SerializeField]
    private Area tfaEditElement;


    private string OldPassword
    {
        get => this._oldPassword;
        set
        {
            if (string.Compare(this._oldPassword, value) == 0)
            {
                return;
            }

            this._oldPassword = value;

            // Notifies only when the stored text differs from what the control reports as its
            // Value. An update that merely mirrors the control causes no repaint.
            if (this._oldPassword != this.oldPassElement.Value)
            {
                this.FireOnModelChanged();
            }
        }
    }

    private string NewPassword
    {
        get => this._newPassword;
        set
        {
            if (string.Compare(this._newPassword, value) == 0)
            {
                return;
            }

            this._newPassword = value;

            if (this._newPassword != this.newPassElement.Value)
            {
                this.FireOnModelChanged();
            }
        }
    }

    private string ConfirmPassword
    {
        get => this._confirmPassword;
        set
        {

            if (string.Compare(this._confirmPassword, value) == 0)
            {
                return;
            }

            this._confirmPassword = value;

            if (this._confirmPassword != this.confirmPassElement.Value)
            {
                this.FireOnModelChanged();
            }
        }
    }

    private bool IsNewPasswordCorrect
    {
        get
        {
            // For example, "Passw0rd" passes: eight characters with a digit, an uppercase and a
            // lowercase letter. "password1" fails for lack of an uppercase letter.
            return !string.IsNullOrEmpty(NewPassword) && passwordRestrictionRegex.IsMatch(NewPassword);
        }
    }

    private bool IsConfirmPasswordCorrect
    {
        get
        {
            // The confirmation counts only when the new password has non-whitespace content and
            // matches it exactly, including case.
            return !MarkersHelper.IsNullOrWhiteSpace(NewPassword) && NewPassword == ConfirmPassword;
        }
    }

    private bool AreInputFieldsFilledCorrectly
    {
        get
        {
            return !MarkersHelper.IsNullOrWhiteSpace(OldPassword) && IsNewPasswordCorrect && IsConfirmPasswordCorrect;
        }
    }

    /// <summary>
    /// The pattern requires at least eight characters from the start of the string, at least one
    /// digit, one uppercase and one lowercase Latin letter, and a first character that is neither a
    /// dot nor a newline.
    /// </summary>
    private Regex passwordRestrictionRegex = new Regex(@"(?=^.{8,}$)(?=.*\d)(?![.\n])(?=.*[A-Z])(?=.*[a-z]).*$", RegexOptions.CultureInvariant);
    private const string passwordRestrictionRegexPattern = @"(?=^.{8,}$)(?=.*\d)(?![.\n])(?=.*[A-Z])(?=.*[a-z]).*$";



    private Color messageColor;
    private FontStyle messageFontStyle;

    private void ApplyChanges()
    {
        // The new and confirmation values are re-read from the controls with final validation, so
        // text typed without leaving the field is included. The old password comes only from its
        // value-change callback.
        this.NewPassword = TypeHelper.ValidateFinalPasswordInput(this.newPassElement.Title);
        this.ConfirmPassword = TypeHelper.ValidateFinalPasswordInput(this.confirmPassElement.Title);

        // Invalid input stops here and no request is sent.
        if (!this.AreInputFieldsFilledCorrectly)
        {
            this.ShowUserTips();
            return;
        }

        this.SendRequestForPasswordSaving();
    }

    private void ShowUserTips()
    {
        // Only the first problem found is reported, checked in this order: missing old password,
        // missing new password, mismatch. A new password that fails the pattern falls through all
        // three checks.
        if (MarkersHelper.IsNullOrWhiteSpace(OldPassword))
        {
            Trace.Warning(UserText.pleaseEnterYourOldPassword);
            return;
        }

        if (MarkersHelper.IsNullOrWhiteSpace(NewPassword))
        {
            Trace.Warning(UserText.pleaseEnterYourNewPassword);
            return;
        }

        if (!string.Equals(NewPassword, ConfirmPassword))
        {
            Trace.Warning(UserText.newPasswordAndPasswordConfirmationDontMatch);
            return;
        }
    }

    private void SendRequestForPasswordSaving()
    {
        Dictionary<string, string> serverMessages;
        // Only the old and new passwords are passed. The remaining profile arguments are null.
        var result = amazon.lib.RevisionControl.UserEdit(OldPassword, NewPassword, null, null, null, null, out serverMessages);

        if (result.res == Result.OK)
        {
            // Clears the stored passwords and message without raising events. The info message set
            // next raises the change, and the resulting repaint empties the fields.
            this.ResetMessage();

            this.InfoMessage = UserText.GetLocalizedString(@"Password saved");
            return;
        }

        if (serverMessages != null && serverMessages.Count > 0)
        {
            var sb = new StringBuilder();
            // Only the "password" entry of the server response is formatted into the error text.
            if (serverMessages.ContainsKey("password"))
            {
                sb.Append("Password: ");
                sb.Append(serverMessages["password"]);
            }

            Trace.Error(sb.ToString());
            return;
        }

        // Used when the server returned no field messages.
        Trace.Error(result.info);
    }

    public void ResetMessage()
    {
        // Writes the backing fields directly, so no change event or repaint is raised.
        this._oldPassword = string.Empty;
        this._newPassword = string.Empty;
        this._confirmPassword = string.Empty;

        this.messageSilence = string.Empty;
    }

    public void Initialize()
    {
        // The old password is tracked only from value changes. There is no partial or final
        // validation step as the other two fields have.
        oldPassElement.valueChangeCallback += (el) => { this.OldPassword = el.Value; };
        IniNewPassField();
        InitConfirmPassField();

        this.saveButton.clickCallback += ApplyChanges;

        this.ErrorMessage = string.Empty;

        this.OnModelWasChanged += this.Repaint;
        // A Caps Lock change triggers a repaint.
        InputHelper.Instance.OnCapscLockStateWasChanged += this.Repaint;

        this.tfaEditElement.clickCallback += () =>
        {
            // Opens the current user's settings page. When there is no user or no URL, it logs the
            // email instead and opens nothing.
            var userUrl = vim.UserInfo.CurrentUser != null ? vim.UserInfo.CurrentUser.SettingsUrl : string.Empty;

            if (string.IsNullOrEmpty(userUrl))
            {
                UnityEngine.Debug.LogErrorFormat("invalid TFA url for user: {0}", vim.UserInfo.CurrentUser?.EMail);
                return;
            }

            UnityHelpers.OpenURL(userUrl);
        };

        // Any user-data change from RevisionControl replaces UserInfo, and the UserInfo setter
        // triggers a repaint.
        amazon.lib.RevisionControl.OnCurrentUserDataChanged += (userInfo) =>
        {
            UnityEngine.Debug.LogFormat("UserInfo was changed: {0}, {1}, {2}, TFA: {3}", userInfo?.email, userInfo?.firstname, userInfo?.lastname, userInfo?.twoFactorMethod);
            this.UserInfo = userInfo;
        };
    }

    private void IniNewPassField()
    {
        newPassElement.focusCallback += (value) =>
            {
                // On focus, shows the password tip in the info colour while the current new
                // password does not pass the pattern, and clears the message otherwise.
                this.InfoMessage = this.IsNewPasswordCorrect ? string.Empty : UserText.userPasswordTipKey;
            };

        newPassElement.valueChangeCallback += (control) =>
        {
            // While typing, the value goes through partial validation, and the tip is refreshed on
            // every change.
            this.NewPassword = TypeHelper.ValidatePartialPasswordInput(control.Title);
            this.InfoMessage = this.IsNewPasswordCorrect ? string.Empty : UserText.userPasswordTipKey;
        };

        newPassElement.unFocusCallback += (value) =>
        {
            this.NewPassword = TypeHelper.ValidateFinalPasswordInput(newPassElement.Title);
            // On leaving the field, an empty value clears the message. A non-empty value that
            // fails the pattern shows the same tip in the strong colour instead.
            this.StrongInfoMessage = string.IsNullOrEmpty(this.NewPassword) || this.IsNewPasswordCorrect ? string.Empty : UserText.userPasswordTipKey;
        };
    }

    private void InitConfirmPassField()
    {
        confirmPassElement.valueChangeCallback += (control) =>
        {
            this.ConfirmPassword = TypeHelper.ValidatePartialPasswordInput(control.Title);
        };

        confirmPassElement.unFocusCallback += (obj) =>
        {
            this.ConfirmPassword = TypeHelper.ValidateFinalPasswordInput(confirmPassElement.Title);
        };

        confirmPassElement.enterKeyCallback += (e) =>
        {
            // Enter submits only when the save button is active.
            if (this.saveButton.Active)
            {
                this.ApplyChanges();
            }
        };
    }


    private string Message
    {
        get => this.messageSilence;
        set
        {
            // Every assignment notifies listeners, even with the same text. This is what makes
            // message changes repaint the tab.
            this.messageSilence = value;
            if (this.OnModelWasChanged != null)
            {
                this.OnModelWasChanged();
            }
        }
    }

    public string ErrorMessage
    {
        get => this.Message;
        set
        {
            this.messageColor = this.defaultMessageColor;
            this.Message = value;
        }
    }

    private string InfoMessage
    {
        get => this.Message;
        set
        {
            this.messageColor = this.infoMessageColor;
            this.Message = value;
        }
    }

    private string StrongInfoMessage
    {
        get => this.Message;
        set
        {
            this.messageColor = this.strongInfoMessageColor;
            this.Message = value;
        }
    }

    private string _oldPassword;
    private string _newPassword;
    private string _confirmPassword;
    private string messageSilence;
    #endregion
}
