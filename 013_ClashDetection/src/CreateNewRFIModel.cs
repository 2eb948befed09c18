/*
 * Drives the state behind a create-RFI dialog for a list of markers: a permissions request, then a
 * load of assignable managers, then a creation request that carries subject, question, an optional
 * manager id and the markers. Each step sets its own active flag. The shared Message,
 * IsAnErrorOccured and managers error properties are filled by FindOutMessage, which picks its
 * wording from whichever flag is still set, so each callback must compute its message before
 * clearing its flag. Every observable property forwards its change to the single OnChanged event,
 * which a view uses to repaint. Release returns all state to its initial values and cancels any
 * pending creation.
 */
using System;
using System.Collections.Generic;

using amazon.lib;
using static amazon.lib.MarkerWebAPI;
using aux;
using vim;
using ralveto;

public class CreateNewRFIModel
{
    /// <summary>
    /// Raised whenever any forwarded property changes, and raised once more at the end of each
    /// managers response.
    /// </summary>
    public event Action OnChanged;

    /// <summary>
    /// Markers sent along with the creation request; they are stored as passed and not modified
    /// here.
    /// </summary>
    private List<vim.Marker> issues;
    public readonly EventedProperty<IList<RfiManager>> Managers = new EventedProperty<IList<RfiManager>>(null);
    /// <summary>
    /// Id of the manager the user chose; null means none was chosen, and then a null manager id is
    /// sent on creation.
    /// </summary>
    public EventedProperty<long?> SelectedManager = new EventedProperty<long?>(null);
    public readonly EventedProperty<string> Message = new EventedProperty<string>(string.Empty);
    public readonly EventedProperty<bool> IsAccessAllowed = new EventedProperty<bool>(false);
    public readonly EventedProperty<bool> IsAnErrorOccured = new EventedProperty<bool>(false);
    public readonly EventedProperty<bool> IsManagersErrorOccured = new EventedProperty<bool>(false);
    public readonly EventedProperty<string> ManagersErrorMessage = new EventedProperty<string>(string.Empty);
    /// <summary>
    /// Built in the constructor from the rights and creation flags only; the managers load has its
    /// own flag, IsManagersRequestActive, which is not part of it.
    /// </summary>
    public readonly IGetEventedProperty<bool> IsBackgroundProcessActive;
    private readonly EventedProperty<bool> IsRightsRequestActive = new EventedProperty<bool>(false);
    public readonly EventedProperty<bool> IsManagersRequestActive = new EventedProperty<bool>(false);
    public readonly EventedProperty<bool> IsCreationRequestActive = new EventedProperty<bool>(false);

    private ProgressAsyncInterface _creationRequest;
    /// <summary>
    /// Assigning a different value cancels the previous pending request first, so at most one
    /// creation is held at a time, and IsCreationRequestActive tracks whether one is held. Setting
    /// null, as the finishing callback and Release do, clears the flag.
    /// </summary>
    private ProgressAsyncInterface CreationRequest
    {
        get { return _creationRequest; }
        set
        {
            if (_creationRequest == value) { return; }
            if (_creationRequest != null) { _creationRequest.CancelRequest(); }
            _creationRequest = value;
            IsCreationRequestActive.Value = _creationRequest != null;
        }
    }

    public CreateNewRFIModel(List<vim.Marker> issues)
    {
        this.issues = issues;

        IsBackgroundProcessActive = new AnyTrueProps(IsRightsRequestActive, IsCreationRequestActive);

        // Each forwarding handler ignores the new value; listeners re-read the properties they
        // need.
        Message.OnChanged += value => OnChanged?.Invoke();
        IsAccessAllowed.OnChanged += value => OnChanged?.Invoke();

        IsBackgroundProcessActive.OnChanged += value => OnChanged?.Invoke();
        IsAnErrorOccured.OnChanged += value => OnChanged?.Invoke();

        IsManagersErrorOccured.OnChanged += value => OnChanged?.Invoke();
        ManagersErrorMessage.OnChanged += value => OnChanged?.Invoke();

        SelectedManager.OnChanged += valve => OnChanged?.Invoke();
        Managers.OnChanged += value => OnChanged?.Invoke();
    }

    /// <summary>
    /// Resets the model for reuse or disposal. Setting CreationRequest to null cancels any creation
    /// still in progress; the rights and managers requests are not cancelled here, only their flags
    /// are cleared.
    /// </summary>
    public void Release()
    {
        Managers.Value = null;
        SelectedManager.Value = null;
        CreationRequest = null;
        IsRightsRequestActive.Value = false;
        IsManagersRequestActive.Value = false;
        Message.Value = string.Empty;
        IsAnErrorOccured.Value = false;
        IsManagersErrorOccured.Value = false;
        ManagersErrorMessage.Value = string.Empty;
    }

    /// <summary>
    /// Chooses user text by checking the active flags in a fixed order: rights, then managers, then
    /// creation. For example, a rights response with res OK and create_draft false yields the
    /// no-rights text, while OK with create_draft true, or with null permissions, yields an empty
    /// message. If no flag is set, a failed info yields its own info text.
    /// </summary>
    private string FindOutMessage(ResultInfo info,RfiPermissions permissions)
    {
        var res = info.res;

        if (IsRightsRequestActive.Value)
        {
            if (res == Result.OK)
            {
                if (permissions != null && !permissions.create_draft)
                {
                    return UserText.GetLocalizedString("You don’t have enough rights in Procore to create a new RFI");
                }
                else
                {
                    return string.Empty;
                }
            }
            else
            {
                string failText = UserText.GetLocalizedString("Failed to retreive Procore rights: {0}");
                string reason = FindOutReason(info);
                return string.Format(failText, reason);
            }
        }

        if (IsManagersRequestActive.Value)
        {
            if (res == Result.OK)
            {
                return string.Empty;
            }
            else
            {
                string failText = UserText.GetLocalizedString("Failed to load the list of available RFI managers: {0}");
                string reason = FindOutReason(info);
                return string.Format(failText, reason);
            }
        }

        if (IsCreationRequestActive.Value)
        {
            // These two results get dedicated texts before the generic OK/failure handling; any
            // other failure goes to the formatted text with a reason.
            switch (res)
            {
                case Result.PROCORE_NO_DEFAULT_MANAGER:
                    return UserText.GetLocalizedString(@"Correspong Procore project doesn't have a default RFI manager. Please specify RFI manager explicitly");

                case Result.PROCORE_PERMISSION:
                    return UserText.GetLocalizedString(@"You don't have enough rights to create RFI in Procore");
            }

            if (res == Result.OK)
            {
                return string.Empty;
            }
            else
            {
                string failText = UserText.GetLocalizedString("Failed to create RFI: {0}");
                string reason = FindOutReason(info);
                return string.Format(failText, reason);
            }
        }

        if (!info.IsOk) { return info.info; }

        return string.Empty;
    }

    /// <summary>
    /// Builds the failure reason shown after the colon in the messages, passing the readable
    /// provider name as the default name.
    /// </summary>
    private string FindOutReason(ResultInfo info)
    {
        string defultName = ProcoreHelper.GetCde().nn.ProviderReadable();
        return SkipContextBase.GetReason(info, defultName);
    }

    /// <summary>
    /// Starts the flow: shows a loading message and hides access until the permissions response
    /// arrives; on success it chains straight into SendManagersRequest.
    /// </summary>
    public void SendRightRequest()
    {
        IsAnErrorOccured.Value = false;
        Message.Value = UserText.GetLocalizedString("Loading");
        IsAccessAllowed.Value = false;
        IsRightsRequestActive.Value = true;

        // Captured so that a response for a project other than the one loaded now is dropped; it
        // may be null when no project is loaded.
        var projectReference = LoadedProject.Instance?.GetProjectReference();
        Action<ProjectReference, ResultInfo, RfiPermissions> callback = (reference, info, permissions) =>
        {
            if (projectReference != reference) { return; }

            // create_draft is read only when info is OK, relying on short-circuit evaluation.
            bool isAccessAllowed = info.IsOk && permissions.create_draft;

            IsAnErrorOccured.Value = !isAccessAllowed;
            IsAccessAllowed.Value = isAccessAllowed;
            // Computed while IsRightsRequestActive is still true, so the rights branch of
            // FindOutMessage applies; clearing the flag first would route the message to another
            // branch.
            Message.Value = FindOutMessage(info, permissions);
            IsRightsRequestActive.Value = false;

            if (isAccessAllowed)
            {
                SendManagersRequest();
            }
        };

        MarkerWebAPI.RequestProcoreRfiPermissions(projectReference, callback);
    }

    /// <summary>
    /// Clears the manager list and the selection before requesting, so a view listening to Managers
    /// drops the old entries while loading.
    /// </summary>
    public void SendManagersRequest()
    {
        IsManagersErrorOccured.Value = false;
        ManagersErrorMessage.Value = string.Empty;
        IsManagersRequestActive.Value = true;
        SelectedManager.Value = null;
        Managers.Value = null;

        var projectReference = LoadedProject.Instance?.GetProjectReference();
        Action<ProjectReference, ResultInfo, List<RfiManager>> callback = (reference, info, managers) =>
        {
            if (projectReference != reference) { return; }

            bool managersIsSuccessfullyLoaded = info.IsOk;

            IsManagersErrorOccured.Value = !managersIsSuccessfullyLoaded;
            // When called from the rights chain the rights flag is already cleared, so
            // FindOutMessage takes the managers branch: empty on success, formatted failure
            // otherwise.
            ManagersErrorMessage.Value = FindOutMessage(info, null);
            // On failure Managers stays null from the reset above.
            if (managersIsSuccessfullyLoaded) {
                Managers.Value = managers; 
            }
            IsManagersRequestActive.Value = false;

            // Raised explicitly in addition to the forwarded property events.
            OnChanged?.Invoke();
        };

        MarkerWebAPI.RequestProcoreManagers(projectReference, callback);
    }

    /// <summary>
    /// Validates the input, then sends one creation request; finalizer runs only when the request
    /// succeeds, after the returned URL is opened.
    /// </summary>
    public void SendCreationRequest(string subject, string question, Action finalizer)
    {
        if (string.IsNullOrEmpty(subject) || string.IsNullOrEmpty(question)) {

            IsAnErrorOccured.Value = true;
            // Subject is checked first: with subject "Clash" and an empty question, textItem is
            // the localized "question" and the message reads "Please specify the question for
            // RFI".
            string textItem = string.IsNullOrEmpty(subject) ? UserText.GetLocalizedString("subject") :
                              (string.IsNullOrEmpty(question) ? UserText.GetLocalizedString("question") :
                              string.Empty);
            string warningText = string.Format(UserText.GetLocalizedString("Please specify the {0} for RFI"), textItem);
            Message.Value = warningText;
            return;
        }

        Action<ResultInfo, string> finishing = (info, url) =>
        {
            bool issiesAttachGranted = info.IsOk;
            IsAnErrorOccured.Value = !issiesAttachGranted;
            // Message is computed before CreationRequest is cleared, so IsCreationRequestActive
            // still selects the creation branch.
            Message.Value = FindOutMessage(info, null);
            CreationRequest = null;

            if (info.IsOk) {
                UnityHelpers.OpenURL(url);
                finalizer?.Invoke();
            }
        };

        IsAnErrorOccured.Value = false;
        Message.Value = UserText.GetLocalizedString("Creating a new RFI in Procore");

        // Replacing CreationRequest cancels any request still pending from an earlier click.
        CreationRequest = new ProgressAsync(null, true);

        // Null when no manager is selected.
        var managerId = SelectedManager.Value?.ToString();

        vim.Marker.api.RequestProcoreCreate(subject, question, managerId, issues, CreationRequest, finishing);
    }
}
