/*
 * Holds the state for attaching markers to an existing RFI: a permissions request, a text search
 * that fills RFIs with presenters, a selection among them, and an attach request for the selected
 * one. Rights, search and elevation each set their own active flag, and FindOutMessage reads those
 * flags to word Message, so each callback sets Message before clearing its flag. Search responses
 * are matched against a counter so that only the newest search is applied. Selection changes and
 * forwarded property changes raise OnChanged for the view.
 */
using System;
using System.Collections.Generic;

using amazon.lib;
using static amazon.lib.MarkerWebAPI;
using aux;
using rfi.elevating;
using vim;
using ralveto;

public class ElevateToRFIModel
{
    public event Action OnChanged;

    /// <summary>
    /// Filled only by successful search responses and emptied by Release; the list has no change
    /// event of its own.
    /// </summary>
    public readonly List<RFIPresenter> RFIs = new List<RFIPresenter>();

    private List<vim.Marker> issues;
    /// <summary>
    /// View template handed to each RFIPresenter created from search results.
    /// </summary>
    private RFIView prefab;
    public readonly EventedProperty<string> Message = new EventedProperty<string>(string.Empty);
    public readonly EventedProperty<bool> IsAccessAllowed = new EventedProperty<bool>(false);
    public readonly EventedProperty<bool> IsAnErrorOccured = new EventedProperty<bool>(false);
    public readonly IGetEventedProperty<bool> IsBackgroundProcessActive;
    private readonly EventedProperty<bool> IsRightsRequestActive = new EventedProperty<bool>(false);
    public readonly EventedProperty<bool> IsSearchRequestActive = new EventedProperty<bool>(false);
    public readonly EventedProperty<bool> IsElevationRequestActive = new EventedProperty<bool>(false);
    /// <summary>
    /// Incremented for each search; a response whose captured id no longer matches belongs to an
    /// older search and is dropped.
    /// </summary>
    private int searchRequestId;

    private RFIPresenter _selectedRFI;
    /// <summary>
    /// Keeps IsSelected true on at most the current presenter: the previous one is cleared before
    /// the new one is set.
    /// </summary>
    public RFIPresenter SelectedRFI
    {
        get { return _selectedRFI; }
        set {
            if (_selectedRFI == value) { return; }
            if(_selectedRFI != null) { _selectedRFI.IsSelected.Value = false; }

            _selectedRFI = value;
            if ( _selectedRFI!=null) { _selectedRFI.IsSelected.Value = true; }
            OnChanged?.Invoke();
        }
    }

    private ProgressAsyncInterface _elevatingRequest;
    /// <summary>
    /// Assigning a different value cancels the pending attach, and IsElevationRequestActive follows
    /// whether one is held.
    /// </summary>
    private ProgressAsyncInterface ElevatingRequest
    {
        get { return _elevatingRequest; }
        set
        {
            if (_elevatingRequest == value) { return; }
            if (_elevatingRequest != null) { _elevatingRequest.CancelRequest(); }
            _elevatingRequest = value;
            IsElevationRequestActive.Value = _elevatingRequest != null;
        }
    }

    public ElevateToRFIModel(List<vim.Marker> issues, RFIView prefab)
    {
        this.issues = issues;
        this.prefab = prefab;

        IsBackgroundProcessActive = new AnyTrueProps(IsRightsRequestActive, IsSearchRequestActive, IsElevationRequestActive);

        Message.OnChanged += value => OnChanged?.Invoke();
        IsAccessAllowed.OnChanged += value => OnChanged?.Invoke();
        IsBackgroundProcessActive.OnChanged += value => OnChanged?.Invoke();        
        IsAnErrorOccured.OnChanged += value => OnChanged?.Invoke();
    }

    /// <summary>
    /// Access here requires create_open, and success does not chain into another request; the
    /// rights-OK message prompts the user to search.
    /// </summary>
    public void SendRightRequest()
    {
        IsAnErrorOccured.Value = false;
        Message.Value = UserText.GetLocalizedString("Loading");
        IsAccessAllowed.Value = false;
        IsRightsRequestActive.Value = true;

        var projectReference = LoadedProject.Instance?.GetProjectReference();
        Action<ProjectReference, ResultInfo, RfiPermissions> callback = (reference, info, permissions) =>
        {
            if (projectReference != reference) { return; }

            bool isAccessAllowed = info.IsOk && permissions.create_open;

            IsAnErrorOccured.Value = !isAccessAllowed;
            IsAccessAllowed.Value = isAccessAllowed;
            Message.Value = FindOutMessage(info, permissions);
            IsRightsRequestActive.Value = false;
        };

        MarkerWebAPI.RequestProcoreRfiPermissions(projectReference, callback);
    }

    /// <summary>
    /// Release runs first, so old presenters, the selection and any pending attach are dropped, and
    /// the rights flag and error are cleared, before the new search starts.
    /// </summary>
    public void SendSearchRequest(string pattern)
    {
        Release();
        IsAnErrorOccured.Value = false;
        Message.Value = string.Format(UserText.GetLocalizedString("Searching for \"{0}\""), pattern);
        IsSearchRequestActive.Value = true;
        // For example, after two searches requestId is 2; a late response to the first search sees
        // 1 != 2 and returns.
        int requestId = ++searchRequestId;

        var projectReference = LoadedProject.Instance?.GetProjectReference();
        Action<ProjectReference, ResultInfo, List<Rfi> > callback = (reference, info, rfis) =>
        {
            if (projectReference != reference || requestId != searchRequestId) { return; }
            
            if (info.res == Result.OK)
            {
                // Presenters are added before FindOutMessage runs, so its empty-list check sees
                // the results of this search.
                RFIs.AddRange(GenerateRFIsPresenters(rfis));
            }
            IsAnErrorOccured.Value = !info.IsOk;            
            // Read while IsSearchRequestActive is still true, which selects the search branch.
            Message.Value = FindOutMessage(info, null);
            IsSearchRequestActive.Value = false;
        };

        MarkerWebAPI.RequestProcoreRfiList(projectReference, pattern, callback);
    }

    /// <summary>
    /// Precondition: SelectedRFI must be set. Its id always has a value because
    /// GenerateRFIsPresenters skips RFIs without one.
    /// </summary>
    public void SendElevateRFIRequest(Action finalizer)
    {
        IsAnErrorOccured.Value = false;
        Message.Value = UserText.GetLocalizedString("Elevating to RFI");

        Action<ResultInfo, string> finishing = (info, url) =>
        {
            IsAnErrorOccured.Value = !info.IsOk;
            // Computed before ElevatingRequest is cleared, so the elevation branch still applies.
            Message.Value = FindOutMessage(info, null);
            ElevatingRequest = null;

            if (info.IsOk) {
                UnityHelpers.OpenURL(url);
                finalizer?.Invoke();
            }
        };

        var rfiId = SelectedRFI.RawData.id.Value.ToString();

        // Replacing ElevatingRequest cancels any attach still pending from an earlier call.
        ElevatingRequest = new ProgressAsync(null, true);

        vim.Marker.api.RequestProcoreAttach(rfiId, issues, ElevatingRequest, finishing);
    }

    /// <summary>
    /// Releases every presenter before clearing the list; setting SelectedRFI to null also unmarks
    /// the old selection and raises OnChanged.
    /// </summary>
    public void Release()
    {
        foreach (var item in RFIs) { item.Release(); }
        RFIs.Clear();
        SelectedRFI = null;
        Message.Value = string.Empty;
        ElevatingRequest = null;
        IsRightsRequestActive.Value = false;
        IsSearchRequestActive.Value = false;
        IsAnErrorOccured.Value = false;
    }

    /// <summary>
    /// Branches on the active flags in the order rights, search, elevation; with none active it
    /// returns empty even for a failed info. A successful rights response with create_open true
    /// gives the search prompt rather than an empty message.
    /// </summary>
    private string FindOutMessage(ResultInfo info, RfiPermissions permissions)
    {
        var res = info.res;

        if (IsRightsRequestActive.Value)
        {
            if (res == Result.OK)
            {
                if (permissions != null && !permissions.create_open)
                {
                    return UserText.GetLocalizedString("You must have admin rights for RFI in Procore in order to elevate Evvirel issues to existing RFIs");
                }
                else
                {
                    return UserText.GetLocalizedString("Search for RFI by # or subject");
                }
            }
            else
            {
                string failText = UserText.GetLocalizedString("Failed to retreive Procore rights: {0}");
                string reason = FindOutReason(info);
                return string.Format(failText, reason);
            }
        }

        if (IsSearchRequestActive.Value)
        {
            if (res == Result.OK)
            {
                // Counts presenters after filtering, so a result containing only id-less items
                // also yields "No matches found".
                if (RFIs == null || RFIs.Count <= 0)
                {
                    return UserText.GetLocalizedString("No matches found");
                }
                else
                {
                    return string.Empty;
                }
            }
            else
            {
                string failText = UserText.GetLocalizedString("Search failed: {0}");
                string reason = FindOutReason(info);
                return string.Format(failText, reason);
            }
        }

        if (IsElevationRequestActive.Value)
        {
            switch (res)
            {
                // A permission failure gets a dedicated text; other failures get the formatted
                // text with a reason.
                case Result.PROCORE_PERMISSION:
                    return UserText.GetLocalizedString(@"You must have rights in Procore to add a response to selected RFI");
            }

            if (res == Result.OK)
            {
                return string.Empty;
            }
            else
            {
                string failText = UserText.GetLocalizedString("Failed to elevate issue(s) to selected RFI: {0}");
                string reason = FindOutReason(info);
                return string.Format(failText, reason);
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Builds the failure reason, using the readable provider name as the default.
    /// </summary>
    private string FindOutReason(ResultInfo info)
    {
        string defaultName = ProcoreHelper.GetCde().nn.ProviderReadable();
        return SkipContextBase.GetReason(info, defaultName);
    }

    /// <summary>
    /// Skips items without an id, logging a warning for each one. presenter is declared inside the
    /// loop, so each click handler captures and selects its own presenter.
    /// </summary>
    private ICollection<RFIPresenter> GenerateRFIsPresenters(ICollection<Rfi> rfis)
    {
        List<RFIPresenter> presenters = new List<RFIPresenter>();

        foreach (Rfi item in rfis)
        {
            if (!item.id.HasValue)
            {
                UnityEngine.Debug.LogWarning("Wrong RFI item data");
                continue;
            }

            var presenter = new RFIPresenter(item, prefab);
            presenter.OnClicked += () => SelectedRFI = presenter;
            presenters.Add(presenter);
        }

        return presenters;
    }
}
