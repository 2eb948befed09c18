/*
 * Static helpers that classify issue markers (clash, BCF, 2D sheet, 3D), derive display data such
 * as ID text, pin scale, deadline state and notification counts, and apply user edits to them.
 * Most editors follow one pattern: compare with the current value, write the marker field, push
 * the marker through vim.Marker.api.Change only when applyImmediately is true, and record a
 * statistic. Passing false lets a caller batch several edits and push once. Status, priority and
 * markup-colour tables are lazily built static dictionaries shared by every caller. Geometry
 * helpers convert between Unity and marker planes, recover the centre of a six-plane box cut, and
 * place issues along camera rays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using issue;
using markup;
using services;
using UnityEngine;
using vim;
using Daltalia.Localization;
using Ray = UnityEngine.Ray;
using Debug = UnityEngine.Debug;
using Color = UnityEngine.Color;
using Vector3 = UnityEngine.Vector3;

public static class MarkersHelper
{
    /// <summary>
    /// Sentinel meaning "no deadline"; IsDeadlineNone compares against it, and IsDeadline and
    /// GetDeadlineString treat matching values as unset.
    /// </summary>
    public static readonly DateTime NONE_DEADLINE = DateTime.MinValue;

    /// <summary>
    /// Cache filled on first read of statuses; null means not built yet.
    /// </summary>
    private static Dictionary<vim.Marker.StatusEnum, Status> _statuses;
    
    /// <summary>
    /// Cache filled on first read of priorities from serialized data.
    /// </summary>
    private static Dictionary<vim.Marker.PriorityEnum, IssuePriorityData> _priorities;

    /// <summary>
    /// Cache filled on first read of markupColorsLocalization, mapping each colour to its
    /// localization key.
    /// </summary>
    private static Dictionary<ColorTypeEnum, string> _markupColorsLocalization;
    
    /// <summary>
    /// Longer stamp labels get a smaller, heavier font so they fit the stamp: length 3 gives (9,
    /// RobotoBlack), length 2 gives (14, RobotoBold).
    /// </summary>
    public static (int, Font) GetStampFontSizeAndFont(int length)
    {
        int fontSize = length > 2 ? 9 : 14;
        var font = length > 2 ? FontsDef.RobotoBlack : FontsDef.RobotoBold;
        return (fontSize, font);
    }

    /// <summary>
    /// Expects the six planes of a box cut as opposite pairs (0,1), (2,3), (4,5), as produced by
    /// GetCurrentCut_VimPlanes; any other count, such as the single plane of a plane cut, returns
    /// null.
    /// </summary>
    public static Vector3? GetCubeCenter(List<vim.Marker.Plane> sectioncut)
    {
        if (sectioncut != null && sectioncut.Count == 6)
        {
            // Only the first plane of each pair supplies a normal; the second plane contributes
            // just its distance.
            Vector3 normal1 = -sectioncut[0].normal.ToV3();
            float d1 = -sectioncut[0].dist;
            float d2 = -sectioncut[1].dist;

            Vector3 normal3 = -sectioncut[2].normal.ToV3();
            float d3 = -sectioncut[2].dist;
            float d4 = -sectioncut[3].dist;

            Vector3 normal5 = -sectioncut[4].normal.ToV3();
            float d5 = -sectioncut[4].dist;
            float d6 = -sectioncut[5].dist;

            // Half sizes in each direction
            float hx = (d1 - d2) / 2;
            float hy = (d3 - d4) / 2;
            float hz = (d5 - d6) / 2;

            // Calculate the center using cross products and dot product
            return -((hx * Vector3.Cross(normal3, normal5) +
                      hy * Vector3.Cross(normal5, normal1) +
                      hz * Vector3.Cross(normal1, normal3)) /
                     Vector3.Dot(normal1, Vector3.Cross(normal3, normal5)));
        }

        return null;
    }

    /// <summary>
    /// Issues that carry clash data keep their location tag fixed; all other issues may change it.
    /// </summary>
    public static bool CanChangeLocationTagOnIssue(vim.Marker data)
    {
        return !HasClashes(data);
    }

    /// <summary>
    /// Picks the best 3D anchor in a fixed order: camera target if set, then the centre of the
    /// rclash items, then the clash items, then the camera position, else null.
    /// </summary>
    public static Vector3? TryGetIssue3dPos(this vim.Marker data)
    {
        Vector3? pos = null;
        vim.Marker marker = data;

        if (marker.Camera != null && marker.Camera.IsExistTarget)
        {
            pos = marker.Camera.Target.ToV3();

        }
        else if (marker != null && marker.rclash?.Items?.Count > 0)
        {
            // rclash is checked before clash, so when both hold items the rclash centre wins.
            pos = marker.rclash.GetCenter(LoadedProject.Instance).ToV3();
        }
        else if (marker != null && marker.clash?.Items?.Count > 0)
        {
            pos = marker.clash.GetCenter(LoadedProject.Instance).ToV3();
        }
        else if (marker.Camera != null)
        {
            pos = marker.Camera.Position.ToV3();
        }

        return pos;
    }

    /// <summary>
    /// Desktop view turns the issue so its forward axis is opposite the camera's, keeping it
    /// parallel to the screen; igloo/VR turns it toward the camera position, which suits a viewer
    /// that moves around it.
    /// </summary>
    public static void RotateIssueOnCamera(Transform issueTransform, bool iglooOrVR)
    {
        Transform cameraTransform = UnityHelpers.CameraTransform;
        if (cameraTransform != null)
        {
            if(!iglooOrVR)
                issueTransform.forward = -cameraTransform.forward;
            else
                issueTransform.LookAt(cameraTransform);
        }
    }

    /// <summary>
    /// Also copies the scale into StampScale so GetSheetPinScale returns the same value even when
    /// read through the stamp fallback.
    /// </summary>
    public static void SetPinData(this vim.Marker data,  bool visibility,float scale, int index)
    {
        data.pin = new vim.Marker.Pin(visibility, scale, index);
        data.StampScale = scale;
    }

    /// <summary>
    /// Without explicit pin data, only 2D stamps count as visible.
    /// </summary>
    public static bool GetSheetPinVisibility(this vim.Marker data)
    {
        if (data.pin != null)
        {
            return data.pin.Visibility;
        }
        else return data.IsStamp2D();
    }
    
    /// <summary>
    /// Scale falls back from pin data to the stamp's own scale for 2D stamps, then to the user's
    /// regular pin size setting.
    /// </summary>
    public static float GetSheetPinScale(this vim.Marker data)
    {
        if (data.pin != null)
        {
            return data.pin.Scale;
        }
        else if (data.IsStamp2D())
        {
            return data.StampScale;
        }
        return Singleton<SettingsService>.Instance.CurrentSettings.RegularIssuePinSize;
    }

    /// <summary>
    /// Index 0 is the default when no pin data has been set.
    /// </summary>
    public static int GetSheetPinIndex(this vim.Marker data)
    {
        if (data.pin != null)
        {
            return data.pin.Index;
        }
        return 0;
    }

    /// <summary>
    /// Splits markups between a sheet pack and a raster (2D pin) pack; either pack may stay null,
    /// and the returned IssueMarkupPacks holds both.
    /// </summary>
    public static IssueMarkupPacks GetMarkupsPack(this vim.Marker marker)
    {
        var sheetPack = default(IMarkupsPack);
        var rasterPack = default(IMarkupsPack);
        
        // Markups that CreateRaw turns into null are dropped; a marker without markups yields an
        // empty list, never null.
        var rawMarkups = marker.Markups is null
            ? new List<IRawData>()
            : marker.Markups.Select(mrk => MarkupHelper.CreateRaw(mrk)).Where(r => r != null)
                .ToList().Convert<RawVimMarkupData, IRawData>();

        // On a sheet with a snapshot, markups belong to the sheet pack and the raster pack carries
        // only the pin; on a sheet without a snapshot, the markups ride in the raster pack with
        // the pin; off a sheet, only the sheet pack is built.
        if (IsMarkerCreatedOnSheet(marker))
        {
            if (IsOverTexture(marker))
            {
                sheetPack = new RegularMarkupsPack(rawMarkups);
                if (StampsHelper.IsStamp(marker))
                {
                    rasterPack = new Stamp2DMarkupsPack(GetStampPinData(marker), GetSheetPinIndex(marker));
                }
                else
                {
                    rasterPack = new Regular2DMarkupsPack(GetRegularPinData(marker), GetSheetPinIndex(marker));
                }
            }
            else if (StampsHelper.IsStamp(marker))
            {
                rasterPack = new Stamp2DMarkupsPack(GetStampPinData(marker), GetSheetPinIndex(marker), rawMarkups);
            }
            else
            {
                rasterPack = new Regular2DMarkupsPack(GetRegularPinData(marker), GetSheetPinIndex(marker), rawMarkups);
            }
        }
        else
        {
            sheetPack = new RegularMarkupsPack(rawMarkups);
        }
        
        return new IssueMarkupPacks(rasterPack, sheetPack);
    }

    /// <summary>
    /// Reads data.sheet.ViewMarker, so the marker must have been created on a sheet.
    /// </summary>
    public static MarkupHelper.StampPinData GetStampPinData(this vim.Marker data)
    {
        return new MarkupHelper.StampPinData(data.sheet.ViewMarker.ToV2(), data.GetSheetPinScale(), data.GetStampEnumColor(), data.GetABR(), data.GetSheetPinVisibility());
    }

    /// <summary>
    /// Same sheet precondition as GetStampPinData, without stamp colour or abbreviation.
    /// </summary>
    public static MarkupHelper.RegularIssuePinData GetRegularPinData(this vim.Marker data)
    {
        return new MarkupHelper.RegularIssuePinData(data.sheet.ViewMarker.ToV2(), data.GetSheetPinScale(), data.GetSheetPinVisibility());
    }

    /// <summary>
    /// Id 0 marks an issue with no numeric ID, shown as the local label with no number.
    /// </summary>
    public static void GetIssueIdAndNumber(vim.Marker data, out string idText, out string idNumText)
    {
        if (data.Id==0)
        {
            idText = UserText.Local;
            idNumText = string.Empty;
            return;
        }
        var abr = LoadedProject.Instance?.GetAbbreviate() ?? string.Empty;
        // With project abbreviation "PRJ" and Id 42 the result is "PRJ-" and "42"; without an
        // abbreviation the prefix is "ID" followed by two spaces.
        if (string.IsNullOrEmpty(abr))
            idText = "ID  ";
        else
            idText = abr + "-";
        idNumText = data.Id.ToString();
    }

    #region statuses
    /// <summary>
    /// Display entry for one status: its enum value, label text and colour.
    /// </summary>
    public class Status
    {
        public vim.Marker.StatusEnum status;
        public string text;
        public Color color;

        public Status(vim.Marker.StatusEnum status, string text, Color color)
        {
            this.status = status;
            this.text = text;
            this.color = color;
        }
    }

    /// <summary>
    /// Built on first access and then shared; every status added in InitStatuses is present
    /// afterwards.
    /// </summary>
    public static Dictionary<vim.Marker.StatusEnum, Status> statuses
    {
        get
        {
            if (_statuses == null)
                InitStatuses();
            return _statuses;
        }
        
        private set => _statuses = value;
    }

    private static void InitStatuses()
    {
        // Must be assigned before the AddStatus calls, which read through the statuses getter;
        // left null, the getter would call InitStatuses again and recurse.
        statuses = new Dictionary<vim.Marker.StatusEnum, Status>();
        
        var statusOpen = new Status(vim.Marker.StatusEnum.Open, "StatusOpen", ColorsDef.statusColorOpen);
        var statusInProgress = new Status(vim.Marker.StatusEnum.InProgress, "In Progress", ColorsDef.statusColorInProgress);
        var statusClosed = new Status(vim.Marker.StatusEnum.Closed, "Closed", ColorsDef.statusColorClosed);
        var statusSolved = new Status(vim.Marker.StatusEnum.Solved, "Solved", ColorsDef.statusColorSolved);
        AddStatus(statusOpen);
        AddStatus(statusInProgress);
        AddStatus(statusClosed);
        AddStatus(statusSolved);
    }

    private static void AddStatus(Status s)
    {
        statuses[s.status] = s;
    }

    /// <summary>
    /// Built once from serialized priority data keyed by its priority field; missing enum values
    /// are logged but not added, so an indexer lookup for them throws KeyNotFoundException.
    /// </summary>
    public static Dictionary<vim.Marker.PriorityEnum, IssuePriorityData> priorities
    {
        get
        {
            if (_priorities == null)
            {
                _priorities = SerializedDataHolder.priorities.ConvertToDict(
                    it => it.priority, 
                    it => it);

                foreach (vim.Marker.PriorityEnum myStatus in Enum.GetValues(typeof(vim.Marker.PriorityEnum)))
                {
                    if (!_priorities.ContainsKey(myStatus)) 
                        Debug.LogError("Priority data not defined: " + myStatus);
                }
            }
            return _priorities;
        }

        private set => _priorities = value;
    }
    
    /// <summary>
    /// Same lazy build and missing-value logging as priorities, mapping each markup colour to its
    /// localization key.
    /// </summary>
    public static Dictionary<ColorTypeEnum, string> markupColorsLocalization
    {
        get
        {
            if (_markupColorsLocalization == null)
            {
                _markupColorsLocalization = SerializedDataHolder.MarkupColorLocalization.ConvertToDict(
                    it => it.color, 
                    it => it.localizationKey);
                foreach (ColorTypeEnum myStatus in Enum.GetValues(typeof(ColorTypeEnum)))
                {
                    if (!_markupColorsLocalization.ContainsKey(myStatus)) 
                        Debug.LogError("color localization not defined: " + myStatus);
                }
            }
            return _markupColorsLocalization;
        }

        private set => _markupColorsLocalization = value;
    }
    
    #endregion

    #region comments
    /// <summary>
    /// Turns a chat message into marker comments: every attachment is added whatever its type,
    /// while only IMG, PDF and PHOTO attachments bump the matching out counter.
    /// </summary>
    public static List<vim.Marker.Comment> GetComments(ChatMessageController.Data data, out int images,
        out int documents, out int photos)
    {
        var comments = new List<vim.Marker.Comment>();
        images = 0;
        documents = 0;
        photos = 0;
        foreach (MarkerMessageContent.Attach at in data.attaches)
        {
            comments.Add(at.attach);
            switch (at.type)
            {
                case MarkerMessageContent.eAttachType.IMG: images++; break;
                case MarkerMessageContent.eAttachType.PDF: documents++; break;
                case MarkerMessageContent.eAttachType.PHOTO: photos++; break;
            }
        }

        // Text goes after the attachments as a comment authored by the signed-in user; null or
        // empty text adds none, but whitespace-only text is kept.
        if (!string.IsNullOrEmpty(data.text))
        {
            var txt = new vim.Marker.TextComment(Singleton<AccountController>.Instance.UserEmail, data.text);
            comments.Add(txt);
        }

        return comments;
    }
    #endregion comments


    /// <summary>
    /// Integers outside the BackgroundType enum map to UNKNOWN instead of an undefined enum value.
    /// </summary>
    public static BackgroundType ConvertToSnapshotBackgroundType(int type)
    {
        if (Enum.IsDefined(typeof(BackgroundType), type))
            return (BackgroundType)type;
        return BackgroundType.UNKNOWN;
    }

    /// <summary>
    /// A marker on a 2D sheet is never counted as 3D, even when it also has a camera.
    /// </summary>
    public static bool IsMarkerCreatedOn3d(vim.Marker data)
    {
        return !IsMarkerCreatedOnSheet(data) && data.Camera != null;
    }

    /// <summary>
    /// First match wins: clash data, then BCF, then 2D sheet, then camera (3D); a marker with none
    /// of these is NONE.
    /// </summary>
    public static IssueTypeIdentification GetIdentificationType(vim.Marker data)
    {
        var type = IssueTypeIdentification.NONE;

        // HasClashes checks only that a clash container exists, so a marker with an empty clash
        // list is still classified as CLASH.
        if (HasClashes(data))
            type = IssueTypeIdentification.CLASH;
        else if (data.IsBCF)
            type = IssueTypeIdentification.BCF;
        else if (IsMarkerCreatedOnSheet(data))
            type = IssueTypeIdentification.TWO_D;
        else if (data.Camera != null)
            type = IssueTypeIdentification.THREE_D;

        return type;
    }


    /// <summary>
    /// A sheet flagged Is3d does not count, so 3D-view sheets fall through to the camera checks.
    /// </summary>
    public static bool IsMarkerCreatedOnSheet(this vim.Marker data)
    {
        return data.sheet != null && !data.sheet.Is3d;
    }
    
    /// <summary>
    /// True only for a 2D sheet marker whose sheet UUID matches exactly.
    /// </summary>
    public static bool IsMarkerCreatedOnSheet(vim.Marker data, string sheetUUID)
    {
        return IsMarkerCreatedOnSheet(data) && data.sheet.UUID == sheetUUID;
    }

    public static bool IsOverTexture(this MarkerComponent issue)
    {
        return IsOverTexture(issue.data);
    }
    
    /// <summary>
    /// A marker counts as drawn over a texture when it has a snapshot with a non-empty filename.
    /// </summary>
    public static bool IsOverTexture(this vim.Marker mrk)
    {
        return GetSnapshot(mrk) != null;
    }

    /// <summary>
    /// Returns null for a null marker, a null snapshot, or a snapshot whose filename is null or
    /// empty.
    /// </summary>
    public static vim.Marker.Snapshot GetSnapshot(this vim.Marker mrk)
    {
        if (!string.IsNullOrEmpty(mrk?.snapshot?.Filename))
            return mrk.snapshot;
        else
            return null;
    }

    public static bool IsDeadline(vim.Marker data)
    {
        return IsDeadline(data.Status, data.Deadline);
    }

    /// <summary>
    /// Overdue when not Closed, a deadline is set, and today's local date has reached the
    /// deadline's local date; the due day itself already counts.
    /// </summary>
    public static bool IsDeadline(vim.Marker.StatusEnum status, DateTime Deadline)
    {
        return status != vim.Marker.StatusEnum.Closed && !IsDeadlineNone(Deadline) && DateTime.Today >= Deadline.ToLocalTime().Date;
    }

    /// <summary>
    /// Unset deadlines show the localized "none" text; others are converted to local time and
    /// formatted as day/abbreviated month/year in the current UI culture.
    /// </summary>
    public static string GetDeadlineString(DateTime deadline)
    {
        if (IsDeadlineNone(deadline))
        {
            return UserText.None;
        }

        var ci = LocalizationImpl.Instance.currentCulture;
        return deadline.ToLocalTime().ToString("dd/MMM/yyyy", ci);
    }

    /// <summary>
    /// Builds de-duplicated sets and removes from the inherited set anything already in main, e.g.
    /// main [a,b] and inherited [b,c] give {a,b} and {c}; a null list yields an empty set.
    /// </summary>
    public static void GetSets(List<string> mainItems, List<string> inheritedItems, out HashSet<string> mainSet, out HashSet<string> inheritedSet)
    {
        HashSet<string> mainSetLocal = new HashSet<string>();
        HashSet<string> inheritedSetLocal = new HashSet<string>();
        
        mainItems?.ForEach(t => mainSetLocal.Add(t));
        inheritedItems?.ForEach(t => inheritedSetLocal.Add(t));
        inheritedSetLocal.RemoveWhere(w => mainSetLocal.Contains(w));

        mainSet = mainSetLocal;
        inheritedSet = inheritedSetLocal;
    }


    /// <summary>
    /// Maps each email through GetUserName in order, one output per input; a null list gives an
    /// empty list.
    /// </summary>
    public static List<string> GetWatchersNamesOrEmails(List<string> emails)
    {
        if (emails == null) return new List<string>();
        var list = new List<string>();
        foreach (var uEmail in emails)
        {
            var uName = Singleton<AccountController>.Instance.GetUserName(uEmail);
            list.Add(uName);
        }
        return list;
    }
    
    /// <summary>
    /// Exact, case-sensitive string comparison with the signed-in user's email.
    /// </summary>
    public static bool UserIsAssignee(vim.Marker marker)
    {
        return marker.Assigned == Singleton<AccountController>.Instance.UserEmail;
    }
    

    public static bool UserIsWatcher(vim.Marker marker)
    {
        return UserIsWatcher(marker.Watchers);
    }
  
    
    /// <summary>
    /// A null list means no watchers; the match is exact and case-sensitive.
    /// </summary>
    public static bool UserIsWatcher(List<string> watchersList)
    {
        if (watchersList == null) return false;
        string userMail = Singleton<AccountController>.Instance.UserEmail;
        return watchersList.Exists(w => w == userMail);
    }
    
    public static void AddUserToTheWatchers(vim.Marker marker, bool applyImmediately = true)
    {
        SetIAmWatcher(marker, true, applyImmediately);
    }
    
    public static void ToggleIAmWatcher(vim.Marker marker, bool applyImmediately = true)
    {
        var isWatcher = UserIsWatcher(marker);
        SetIAmWatcher(marker, !isWatcher, applyImmediately);
    }
    
    /// <summary>
    /// Does nothing when the user is already in the requested state.
    /// </summary>
    public static void SetIAmWatcher(vim.Marker marker, bool shouldBeWatcher, bool applyImmediately = true)
    {
        var isWatcher = UserIsWatcher(marker);
        if (shouldBeWatcher != isWatcher)
        {
            // Works on a copy, so the marker's own list is unchanged until ChangeWatchers compares
            // old and new and assigns the result.
            var watchers = new List<string>(marker.notNullWatchers());
            string uEmail = Singleton<AccountController>.Instance.UserEmail;
            if (shouldBeWatcher)
            {
                watchers.Add(uEmail);
                ChangeWatchers(marker, watchers, applyImmediately);
            }
            else
            {
                // List.Remove drops only the first occurrence, and the change is pushed only if an
                // entry was actually removed.
                if (watchers.Remove(uEmail))
                    ChangeWatchers(marker, watchers, applyImmediately);
            }
        }
    }

    public static string UserEmail { get => Singleton<AccountController>.Instance.UserEmail; }
    
    public static ralveto.Project.TeamUser FindUser(string email)
    {
        return  Singleton<AccountController>.Instance.FindUser(email);
    }
    
    public static string GetUserName(string email)
    {
        return  Singleton<AccountController>.Instance.GetUserName(email);
    }
    
    #region ENABLED_CHECK

    /// <summary>
    /// A null marker is passed through to api.IsEnable as is.
    /// </summary>
    public static bool IsEnabled(vim.Marker.OP op, vim.Marker marker = null)
    {
        return vim.Marker.api.IsEnable(marker, op);
    }

    public static bool CanChangeSomePriority(vim.Marker marker)
    {
        return vim.Marker.api.IsEnable(marker, vim.Marker.OP.EditPriority);
    }
    
    public static bool CanChangeSomeStatus(vim.Marker marker)
    {
        return vim.Marker.api.IsEnable(marker, vim.Marker.OP.EditStatus);
    }

    public static bool CanCloseIssue(vim.Marker marker)
    {
        return vim.Marker.api.IsEnable(marker, vim.Marker.OP.CloseIssue);
    }
    #endregion
    
    /// <summary>
    /// Setting the current status again is a no-op; otherwise the statistic is sent, the field set,
    /// and the screenshot disabled even when the push is deferred.
    /// </summary>
    public static void ChangeStatus(vim.Marker marker, vim.Marker.StatusEnum status, bool applyImmediately = true)
    {
        if (marker.Status == status)
            return;
        
        SendStatusStatistic(status);

        marker.Status = status;
        if (applyImmediately)
            vim.Marker.api.Change(marker, SMarkerOperation.Src.Regular);
        DisableScreenshot.Call();
    }

    private static void SendStatusStatistic(vim.Marker.StatusEnum eStatus)
    {
        Statistics.AddStat(StatActionType.ISSUE_STATUS);
    }
    
    /// <summary>
    /// Same as ChangeStatus without the screenshot step; an unchanged priority is a no-op.
    /// </summary>
    public static void ChangePriority(vim.Marker marker, vim.Marker.PriorityEnum priority, bool applyImmediately = true)
    {
        if (marker.Priority == priority)
            return;

        SendPriorityStatistic(priority);

        marker.Priority = priority;
        if (applyImmediately)
            vim.Marker.api.Change(marker, SMarkerOperation.Src.Regular);
    }

    private static void SendPriorityStatistic(vim.Marker.PriorityEnum ePriority)
    {
        Statistics.AddStat(StatActionType.ISSUE_PRIORITY);
    }

    /// <summary>
    /// Matches by GuidString and requires at least one bit of field to be set in the change's
    /// fields mask.
    /// </summary>
    public static bool HasChange(List<Markers2.IssueChange> changes, MarkerComponent issue, vim.Marker.Field field)
    {
        return changes.Exists(change => (change.fields & field) != 0 && change.issue.GuidString == issue.GuidString);
    }

    /// <summary>
    /// True if any change touches field for any of the given issues, comparing issues by
    /// GuidString.
    /// </summary>
    public static bool HasChange(List<Markers2.IssueChange> changes, List<MarkerComponent> issues, vim.Marker.Field field)
    {
        return changes.Exists(change => (change.fields & field) != 0 && 
            issues.Exists(issue => change.issue.GuidString == issue.GuidString));
    }

    /// <summary>
    /// Unlike the other editors this one has no equality check, so each call writes the title and
    /// records a statistic; null is stored as an empty string.
    /// </summary>
    public static void ChangeTitle(vim.Marker marker, string title, bool applyImmediately = true)
    {
        if(title==null)title = string.Empty;
        marker.Title = title;
        if (applyImmediately)
            vim.Marker.api.Change(marker, SMarkerOperation.Src.Regular);
        Statistics.AddStat(StatActionType.ISSUE_TITLE);
        
    }

    public static void ChangeAssignee(vim.Marker marker, string email, bool applyImmediately = true)
    {
        if (marker.Assigned != email)
        {
            marker.Assigned = email;
            if (applyImmediately)
                vim.Marker.api.Change(marker, SMarkerOperation.Src.Regular);
            Statistics.AddStat(StatActionType.ISSUE_ASSIGNEE);
        }
    }

    public static void ChangeReporter(vim.Marker marker, string email, bool applyImmediately = true)
    {
        if (marker.Reporter != email)
        {
            marker.Reporter = email;
            if (applyImmediately)
                vim.Marker.api.Change(marker, SMarkerOperation.Src.Regular);
            Statistics.AddStat(StatActionType.ISSUE_REPORTER);
        }
    }

    /// <summary>
    /// The colour is stored on the marker as the enum's integer value.
    /// </summary>
    public static void ChangeStampColor(vim.Marker marker, ColorTypeEnum ecolor, bool applyImmediately = true)
    {
        var color = (int)ecolor;
        
        if (marker.StampColor != color)
        {
            marker.StampColor = color;
            if (applyImmediately)
                vim.Marker.api.Change(marker, SMarkerOperation.Src.Regular);
            Statistics.AddStat(StatActionType.STAMP_COLOR);
        }
    }

    public static void ChangeStampABR(vim.Marker marker, string abr, bool applyImmediately = true)
    {
        // Null or empty abbreviations are ignored, so a stamp abbreviation can be changed but not
        // cleared here.
        if (marker.StampAbbr != abr && !string.IsNullOrEmpty(abr))
        {
            marker.StampAbbr = abr;
            if (applyImmediately)
                vim.Marker.api.Change(marker, SMarkerOperation.Src.Regular);
            Statistics.AddStat(StatActionType.STAMP_ABRV);
        }
    }

    /// <summary>
    /// Local-kind dates are stored as UTC; Unspecified and Utc kinds are stored unchanged.
    /// </summary>
    public static void ChangeDeadline(vim.Marker marker, DateTime date, bool applyImmediately = true)
    {
        var mdate = date;
        if(date.Kind == DateTimeKind.Local)
            mdate = date.ToUniversalTime();
        // The difference is truncated to whole hours, so changes under an hour are ignored: 30
        // minutes gives TotalHours 0.5, cast to 0, and no update.
        if (Mathf.Abs((int) (mdate - marker.Deadline).TotalHours) > 0)
        {
            marker.Deadline = mdate;
            if (applyImmediately)
                vim.Marker.api.Change(marker, SMarkerOperation.Src.Regular);
            Statistics.AddStat(StatActionType.ISSUE_DEADLINE);
        }
    }

    /// <summary>
    /// Applies add and remove lists through DiffWithList and writes only when something was
    /// actually added or removed.
    /// </summary>
    public static void ChangeWatchers(vim.Marker marker, List<string> addList, List<string> removeList,
        bool applyImmediately = true)
    {
        if (DiffWithList(marker.notNullWatchers(), out var newWatchers, addList, removeList))
        {
            marker.Watchers = newWatchers;
            Statistics.AddStat(StatActionType.ISSUE_WATCHERS);

            if (applyImmediately)
                vim.Marker.api.Change(marker, SMarkerOperation.Src.Regular);
        }
    }
    
    /// <summary>
    /// Replaces the watchers with a copy of emails, so later edits to the caller's list do not
    /// reach the marker; emails must not be null, since the List copy constructor throws.
    /// </summary>
    public static void ChangeWatchers(vim.Marker marker, List<string> emails, bool applyImmediately = true)
    {
        var oldWatchers = new List<string>(marker.notNullWatchers());
        var newWatchers = new List<string>(emails);
        if (IsSameList(oldWatchers, newWatchers))
            return;

        marker.Watchers = newWatchers;
        Statistics.AddStat(StatActionType.ISSUE_WATCHERS);
        if (applyImmediately)
            vim.Marker.api.Change(marker, SMarkerOperation.Src.Regular);
    }
    
    /// <summary>
    /// Adds only emails not already watching and writes only when at least one was new.
    /// </summary>
    public static void AddWatchers(vim.Marker marker, List<string> emails, bool applyImmediately = true)
    {
        if (DiffWithList(marker.notNullWatchers(), out var newWatchers, emails))
        {
            marker.Watchers = newWatchers;
            Statistics.AddStat(StatActionType.ISSUE_WATCHERS);
            if (applyImmediately)
                vim.Marker.api.Change(marker, SMarkerOperation.Src.Regular);
        }
    }

    /// <summary>
    /// Skips the write when the tag lists hold the same items; the stored list is a fresh copy of
    /// list.
    /// </summary>
    public static void ChangeTags(vim.Marker marker, List<string> list, bool applyImmediately = true)
    {
        var oldTags = new List<string>(marker.notNullTags());
        var newTags = new List<string>(list);
        if (IsSameList(oldTags, newTags))
            return;

        marker.Tags = new List<string>(list);
        if (applyImmediately)
            vim.Marker.api.Change(marker, SMarkerOperation.Src.Regular);
        Statistics.AddStat(StatActionType.ISSUE_TAGS);
    }

    public static void AddTags(vim.Marker marker, List<string> list, bool applyImmediately = true)
    {
        if (DiffWithList(marker.notNullTags(), out var newTags, list))
        {
            marker.Tags = newTags;
            Statistics.AddStat(StatActionType.ISSUE_TAGS);
            if (applyImmediately)
                vim.Marker.api.Change(marker, SMarkerOperation.Src.Regular);
        }
    }

    public static void ChangeTags(vim.Marker marker, List<string> addList, List<string> removeList,
        bool applyImmediately = true)
    {
        if (DiffWithList(marker.notNullTags(), out var newTags, addList, removeList))
        {
            marker.Tags = newTags;
            Statistics.AddStat(StatActionType.ISSUE_TAGS);
            if (applyImmediately)
                vim.Marker.api.Change(marker, SMarkerOperation.Src.Regular);
        }
    }


    /// <summary>
    /// Equal when counts match and each item of listA occurs somewhere in ListB; order is ignored
    /// and duplicates are not counted, so [a,a,b] and [a,b,b] compare equal.
    /// </summary>
    public static bool IsSameList(this List<string> listA, List<string> ListB)
    {
        return listA.Count == ListB.Count && listA.TrueForAll(w => ListB.Exists(w2 => w2 == w));
    }

    /// <summary>
    /// Returns a new list in result, leaving current untouched; the return value says whether
    /// anything was added or removed.
    /// </summary>
    public static bool DiffWithList(List<string> current, out List<string> result,
        List<string> toAdd = null, List<string> toRemove = null)
    {
        result = new List<string>(current);
        var added = 0;
        if (toAdd != null)
        {
            // Items are filtered against current, not result, so an item repeated in toAdd is
            // added once per repeat.
            var myAdded = toAdd.FindAll(w => current.Contains(w) == false);
            result.AddRange(myAdded);
            added = myAdded.Count;
        }

        var removed = 0;
        if (toRemove != null)
        {
            // Removal runs after adding and removes every occurrence. For example, current [a,b]
            // with add [c] and remove [a] gives [b,c] and returns true.
            removed = result.RemoveAll(t => toRemove.Contains(t));
        }

        return added != 0 || removed != 0;
    }


    /// <summary>
    /// Making an issue private first adds the current user as a watcher, since a Watchers-only
    /// issue must still be visible to them; with applyImmediately that may push twice.
    /// </summary>
    public static void SetAccess(vim.Marker marker, bool isPublic, bool applyImmediately = true)
    {
        if (isPublic == false)
            AddUserToTheWatchers(marker, applyImmediately);
        marker.Visibility = isPublic ? vim.Marker.VisibilityEnum.All : vim.Marker.VisibilityEnum.Watchers;
        if (applyImmediately)
            vim.Marker.api.Change(marker, SMarkerOperation.Src.Regular);
        Statistics.AddStat(StatActionType.ISSUE_ACCESS);
    }

    /// <summary>
    /// A box cut takes precedence over a plane cut; with neither, the list is empty. Planes are
    /// stored with normal and distance negated, which toMinusUnityPlane reverses.
    /// </summary>
    public static List<vim.Marker.Plane> GetCurrentCut_VimPlanes()
    {
        var planes = new List<vim.Marker.Plane>();
        if (SceneBuilder.IsBoxCutPresentProp.Value)
        {
            planes.AddRange(SceneBuilder.Instance.clippingBoxPlanes.ConvertAll(p => toMinusMarkerPlane(p)));
        }
        else if (SceneBuilder.IsPlaneCutPresentProp.Value)
        {
            planes.Add(toMinusMarkerPlane(SceneBuilder.Instance.ClippingPlane));
        }

        return planes;
    }
    
    public static vim.Marker.Plane toMarkerPlane(this UnityEngine.Plane plane)
    {
        return new vim.Marker.Plane(plane.normal.ToMrkrV3(), plane.distance);
    }
    
    /// <summary>
    /// Flips both normal and distance, which describes the same geometric plane facing the opposite
    /// way.
    /// </summary>
    public static vim.Marker.Plane toMinusMarkerPlane(this UnityEngine.Plane plane)
    {
        return new vim.Marker.Plane((-plane.normal).ToMrkrV3(), -plane.distance);
    }
    
    public static UnityEngine.Plane toUnityPlane(this vim.Marker.Plane plane)
    {
        return new UnityEngine.Plane() { normal = plane.normal.ToV3(), distance = plane.dist};
    }
    
    /// <summary>
    /// SPlane5 keeps its distance in a wider type, so it is narrowed to float here.
    /// </summary>
    public static UnityEngine.Plane toUnityPlane(this SPlane5 plane)
    {
        return new UnityEngine.Plane() { normal = plane.normal.ToV3(), distance = (float)plane.dist};
    }
    
    public static UnityEngine.Plane toMinusUnityPlane(this vim.Marker.Plane plane)
    {
        return new UnityEngine.Plane() { normal = -plane.normal.ToV3(), distance = -plane.dist};
    }
    
    #region notNullSetters

    /// <summary>
    /// True only when the marker has a snapshot whose filename equals backgroundName exactly.
    /// </summary>
    public static bool IsLastMarkupBackground(this vim.Marker marker, string backgroundName)
    {
        var lastSnapshot = marker.GetSnapshot();
        return lastSnapshot != null && backgroundName == lastSnapshot.Filename;
    }

    public static bool IsPublic(this vim.Marker m)
    {
        return m.Visibility == vim.Marker.VisibilityEnum.All;
    }

    public static string notNullTitle(this vim.Marker m)
    {
        return m.Title ?? string.Empty;
    }

    /// <summary>
    /// When Tags is null a new empty list is returned without being attached to the marker, so
    /// adding to it does not change the marker; the same holds for the other notNull helpers.
    /// </summary>
    public static List<string> notNullTags(this vim.Marker m)
    {
        return m.Tags ?? new List<string>();
    }

    public static List<string> notNullWatchers(this vim.Marker m)
    {
        return m.Watchers ?? new List<string>();
    }

    public static List<vim.Marker.Comment> notNullComments(this vim.Marker m)
    {
        return m.Comments ?? new List<vim.Marker.Comment>();
    }

    public static List<vim.Marker.Selection> notNullSelections(this vim.Marker m)
    {
        return m.Selections ?? new List<vim.Marker.Selection>();
    }

    #endregion notNullSetters

    #region comments

    /// <summary>
    /// Keeps only AttachmentComment entries, in their original order; comments must not be null.
    /// </summary>
    public static List<vim.Marker.AttachmentComment> GetAttachments(List<vim.Marker.Comment> comments)
    {
        return comments.FindAll(cmt => cmt is vim.Marker.AttachmentComment).ConvertAll(cmt2 => cmt2 as vim.Marker.AttachmentComment);
    }

    #endregion comments


    #region notifications

    /// <summary>
    /// Counts 0 to 2: one for an unread issue and one for unread comments, e.g. unread with 3
    /// unread comments gives 2; issues that ShowNotification rejects always give 0.
    /// </summary>
    public static int NotificationsWeight(this vim.Marker m)
    {
        var result = 0;
        if (m.ShowNotification())
        {
            if (m.Unread)
                result++;
            if (m.UnreadComments > 0)
                result++;
        }

        return result;
    }


    /// <summary>
    /// Notifications apply only to issues that are not Closed and that the user watches or is
    /// assigned to.
    /// </summary>
    public static bool ShowNotification(this vim.Marker m)
    {
        return m.Status != vim.Marker.StatusEnum.Closed && (UserIsWatcher(m) || UserIsAssignee(m));
    }

    public static bool HasAnyNotification(this vim.Marker m)
    {
        return (m.Unread || m.UnreadComments > 0) && m.ShowNotification();
    }

    public static bool HasCommentNotifications(this vim.Marker m)
    {
        return m.UnreadComments > 0 && m.ShowNotification();
    }

    public static bool IsNew(this vim.Marker m)
    {
        return m.Unread && m.ShowNotification();
    }

    #endregion notifications


    #region comment online_offline

    /// <summary>
    /// In local (non-cloud) projects nothing is shown as pending; otherwise a comment is
    /// "delivering" while the last known connection state is online and it is not yet posted.
    /// </summary>
    public static bool IsDelivering(this vim.Marker.Comment m)
    {
        if(IsOpenedLocalProject())
            return false;
        return amazon.lib.Web.LastConnected && !m.isPosted;
    }

    /// <summary>
    /// The offline counterpart: last known state disconnected and the comment not posted.
    /// </summary>
    public static bool IsOffline(this vim.Marker.Comment m)
    {
        if(IsOpenedLocalProject())
            return false;
        return !amazon.lib.Web.LastConnected && !m.isPosted;
    }

    /// <summary>
    /// Same rule as the comment version, applied to the marker's own posted flag.
    /// </summary>
    public static bool IsOffline(this vim.Marker m)
    {
        if(IsOpenedLocalProject())
            return false;
        return !amazon.lib.Web.LastConnected && !m.isPosted;
    }

    /// <summary>
    /// A project counts as local when one is loaded and its reference is not a cloud project; with
    /// no project loaded this returns false.
    /// </summary>
    private static bool IsOpenedLocalProject()
    {
        var lproj = LoadedProject.Instance;
        if (lproj != null && !lproj.GetProjectReference().IsCloudProject())
            return true;
        return false;
    }

    /// <summary>
    /// Trim strips all leading and trailing whitespace, so a string made only of spaces or tabs
    /// counts as empty.
    /// </summary>
    public static bool IsNullOrWhiteSpace(this string value)
    {
        return string.IsNullOrEmpty(value) || string.IsNullOrEmpty(value.Trim());
    }

    #endregion comment online_offline
    
    /// <summary>
    /// Orders types by short name only, ignoring namespaces, using string.Compare's
    /// culture-sensitive comparison.
    /// </summary>
    public static int Compare(Type type1, Type type2)
    {
        return string.Compare(type1.Name, type2.Name);
    }
    
    #region Attachment type checkers

    /// <summary>
    /// The enum value indexes the Mime table, and the match ignores case under the invariant
    /// culture; a missing MIME type never matches.
    /// </summary>
    public static bool IsTypeOf(this vim.Marker.AttachmentComment attach, vim.Marker.BaseAttachmentComment.MimeEnum type)
    {
        if (attach.MimeType == null)
            return false;

        return attach.MimeType.Equals(vim.Marker.BaseAttachmentComment.Mime[(int)type],
            StringComparison.InvariantCultureIgnoreCase);
    }

    #endregion
    #region clashes
    
    /// <summary>
    /// Builds IDs for both sides of the clash at indx, with the true/false flag selecting the side.
    /// </summary>
    public static ClashPair CreateClashIDs(this vim.Marker data, int indx)
    {
        return new ClashPair(indx, new ClashId5(data, indx, true), new ClashId5(data, indx, false));
    }

    /// <summary>
    /// Returns null when indx is at or beyond the clash count, e.g. indx 3 with 3 clashes.
    /// </summary>
    public static ClashPair? CreateClashIDsWithCheck(this vim.Marker data, int indx)
    {
        if (indx < data.GetClashesCount())
        {
            return CreateClashIDs(data, indx);
        }
        return null;
    }

    /// <summary>
    /// Unnamed clashes get a 1-based caption: index 2 becomes "clash 3".
    /// </summary>
    public static string GetClashCaption(vim.Marker.ClashItem item, ClashPair id)
    {
        if (string.IsNullOrEmpty(item.Name))
            return "clash " + (id.index + 1);
        return item.Name;
    }

    public static string GetClashCaption(vim.Marker.RClashItem item, ClashPair id)
    {
        if (string.IsNullOrEmpty(item.Name))
            return "clash " + (id.index + 1);
        return item.Name;
    }
    
    
    
    /// <summary>
    /// A group means more than one clash item.
    /// </summary>
    public static bool IsClashGroup(this vim.Marker marker)
    {
        return GetClashesCount(marker) > 1;
    }

    /// <summary>
    /// Unlike HasClashes, this requires at least one actual item in clash or rclash.
    /// </summary>
    public static bool HasClashesList(this vim.Marker marker)
    {
        if((marker.clash!=null && marker.clash.Items!=null && marker.clash.Items.Count>0)
           ||(marker.rclash!=null && marker.rclash.Items!=null && marker.rclash.Items.Count>0))
            return true;
        return false;
    }
   
    public static bool HasClashes(this vim.Marker marker)
    {
        return (marker.clash != null) || (marker.rclash != null);
    }

    /// <summary>
    /// A non-empty rclash list wins; otherwise the clash list is used, e.g. an empty rclash with 3
    /// clash items gives 3.
    /// </summary>
    public static int GetClashesCount(this vim.Marker marker)
    {
        if (HasClashesList(marker))
        {
            if (marker.rclash?.Items?.Count > 0)
                return marker.rclash.Items.Count;
            return marker.clash.Items.Count;
        }
        return 0;
    }

    /// <summary>
    /// Markers with clash items report no selections, even if Selections is filled.
    /// </summary>
    public static int GetSelectionsCount(this vim.Marker data)
    {
        if (GetClashesCount(data) != 0)
        {
            return 0;
        }
        if (data.Selections != null)
        { 
            return data.Selections.Count;
        }
        return 0;
    }
    
    /// <summary>
    /// Looks in rclash first and falls back to clash by the same index; an index valid in neither
    /// logs an error and returns null.
    /// </summary>
    public static Vector3? GetClashItemCenter(this vim.Marker marker, ClashPair clashId)
    {
        if (marker.rclash != null && marker.rclash.Items != null &&
            marker.rclash.Items.Count > 0 && clashId.index < marker.rclash.Items.Count)
        {
            return marker.rclash.Items[clashId.index].GetCenter(LoadedProject.Instance).ToV3();
        }
        if (marker.clash != null && marker.clash.Items != null &&
            marker.clash.Items.Count > 0 && clashId.index < marker.clash.Items.Count)
        {
            return marker.clash.Items[clashId.index].GetCenter(LoadedProject.Instance).ToV3();
        }
        
        Debug.LogError("unexpected error x66u745689");
            return null;
    }

    public static vim.Marker.ClashItem GetOldClashItem(this vim.Marker marker, ClashPair clashId)
    {
        if (marker.clash != null && marker.clash.Items != null &&
            marker.clash.Items.Count > 0 && clashId.index < marker.clash.Items.Count)
        {
            return marker.clash.Items[clashId.index];
        }

        return null;
    }
    
    public static vim.Marker.RClashItem GetNewClashItem(this vim.Marker marker, ClashPair clashId)
    {
        if (marker.rclash != null && marker.rclash.Items != null &&
            marker.rclash.Items.Count > 0 && clashId.index < marker.rclash.Items.Count)
        {
            return marker.rclash.Items[clashId.index];
        }

        return null;
    }

    #endregion clashes
   
    /// <summary>
    /// Casts one ray from the camera's position along its forward vector and keeps the nearest hit
    /// across all colliders, each within 100000 units; returns null if the scene is not loaded, an
    /// input is null, or nothing is hit.
    /// </summary>
    public static Vector3? RayCastColliders(vim.Marker.CameraTransform camera, List<SceneBuilder.Obj> colliders)
    {
        if (camera != null && colliders != null)
        {
            if (SceneLoader.IsLoaded)
            {
                var ray = new Ray(camera.Position.toUnity2(), camera.Forward.toUnity2());
                var castDistance = float.MaxValue;
                Vector3? newPosFrom3dObject = null;
                foreach (var col in colliders)
                {
                    if (SceneBuilder.Instance.RaycastClash(ray, (col), out var myHit, 100000) && myHit.distance < castDistance)
                    {
                        newPosFrom3dObject = myHit.point;
                        castDistance = myHit.distance;
                    }
                }

                if (newPosFrom3dObject.HasValue)
                {
                    return newPosFrom3dObject.Value;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Places an issue near the surface the ray hits; with no hit, or a hit beyond a positive
    /// maxCastDist, it lands distIfNoCollision along the ray instead.
    /// </summary>
    public static Vector3 GetIssuePositionByRay(Ray ray, float distIfNoCollision, float maxCastDist = -1)
    {
        Vector3 result;
        if (Clicks3DHelper.GetHitForIssuePosition(ray, out var hit))
        {
            var normal = hit.normal;
            var castedPos = ray.origin + hit.distance * ray.direction;
            if (maxCastDist > 0 && hit.distance > maxCastDist)
            {
                result = ray.origin + distIfNoCollision * ray.direction;
            }
            else
            {
                var submitDirection = (castedPos - ray.origin).normalized;
                // If the surface normal points away from the viewer (dot above 0.1), it is flipped
                // so the issue is pushed back toward the ray origin rather than into the geometry.
                if (Vector3.Dot(submitDirection, normal) > .1f)
                    normal = -normal;
                // Push distance grows as the view becomes grazing: head-on, |dot| is 1 and the
                // push is 0.2; at dot 0 it reaches 0.7.
                var pushDistance = 0.2f + .5f * (1 - Mathf.Abs(Vector3.Dot(submitDirection, normal)));
                result = castedPos + normal * pushDistance;
            }
        }
        else
        {
            result = ray.origin + distIfNoCollision * ray.direction;
        }
        return result;
    }
    
    
    
    public static DateTime DeadlineLocal(this vim.Marker marker)
    {
        return DeadlineLocal(marker.Deadline);
    }
    
    public static DateTime DeadlineLocal(DateTime Deadline)
    {
        return Deadline.ToLocalTime();
    }

    /// <summary>
    /// DateTime equality compares ticks only, so MinValue of any Kind matches; the second check
    /// also accepts a value whose UTC conversion equals the sentinel.
    /// </summary>
    public static bool IsDeadlineNone(this DateTime deadline)
    {
        return deadline == NONE_DEADLINE || deadline.ToUniversalTime() == NONE_DEADLINE;
    }

    /// <summary>
    /// Issues without a numeric ID have no link; otherwise the link combines the API version, the
    /// current project's bucket name and the issue ID.
    /// </summary>
    public static string GetURLString(this vim.Marker marker)
    {
        if (marker.Id == 0)
            return null;
        
        var apiVer = amazon.lib.Web.API_Ver.ToString();
        var bucketName = vim.Marker.api.CurrentProjectReference().BucketName;
        return $"https://api.evvirel.com/{apiVer}/region/redirect?url=beldelin://viewer/{bucketName}/issue_tracker/{marker.Id}";
    }

    public static string GetIdString(this vim.Marker marker)
    {
        if (marker.Id == 0)
            return null;
        return marker.Id.ToString();
    }

    /// <summary>
    /// Colour settings map to mode 0 with the colour's integer value; single settings map to mode 1
    /// with 0 or 1, any nonzero value becoming 1; anything else logs an error and falls back to
    /// mode 0, parameter 2.
    /// </summary>
    public static void ConvertCompareDataViewerToVim(SheetCompare.ModeSettings setting, out int mode, out int modeParam1)
    {
        if (setting.colors.HasValue)
        {
            mode = 0;
            modeParam1 = (int)setting.colors.Value;
        }
        else if (setting.single.HasValue)
        {
            mode = 1;
            modeParam1 = (int)setting.single.Value == 0 ? 0 : 1;
        }
        else
        {
            mode = 0;
            modeParam1 = 2;
            Debug.LogError("Exception: ConvertCompareDataViewerToVim unexpected compare Data" );
        }
    }

    /// <summary>
    /// Inverse of ConvertCompareDataViewerToVim: mode 0 reads modeParam1 as a colour with
    /// A_100_100_B passed as the default, mode 1 treats any nonzero parameter as 1, and other modes
    /// log an error and return A_100_100_B.
    /// </summary>
    public static SheetCompare.ModeSettings ConvertCompareDataVimToViewer(int mode, int modeParam1)
    {
        if (mode == 0)
        {
            var colorTypeLegacy = EnumUtil.FromInt(modeParam1, SheetCompare.Colors.A_100_100_B);
            return new SheetCompare.ModeSettings(colorTypeLegacy);
        }

        if (mode == 1)
        {
            var multypleType = (SheetCompare.MODE_SINGLE)(modeParam1 == 0 ? 0 : 1);
            return new SheetCompare.ModeSettings(multypleType);
        }

        Debug.LogError("Exception: ConvertCompareDataVimToViewer unexpected compare Data" );
        return new SheetCompare.ModeSettings(SheetCompare.Colors.A_100_100_B);
    }
}
