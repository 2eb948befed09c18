/*
 * Holds one marker record, plus an optional replacement record that is shown instead while in
 * history mode, and keeps a scene object in step with that data. The constructor snapshots the
 * notification and date values so the Check methods can later report changes against data. It also
 * wires the filter and selection inputs so that any change re-evaluates two combined properties,
 * which drive the scene object's visibility and selection view. A scene object exists only after
 * CreateGameObject and while a 3D position is known. RefreshGameObject creates, moves or destroys
 * it, and RefreshIssuePosition reruns it after the effective record changes.
 */
using System;
using UnityEngine;

public class MarkerComponent
{
    /// <summary>
    /// Latest record. The notification, date and status-colour checks read this field, never the
    /// replacement.
    /// </summary>
    public vim.Marker data;

    /// <summary>
    /// Markup packs of the effective record, so they follow the replacement while one is set.
    /// </summary>
    public markup.IssueMarkupPacks selectedMarkups
    {
        get { return MarkersHelper.GetMarkupsPack(selectedData); }
    }

    public markup.IssueMarkupPacks mostRecentMarkups
    {
        get { return MarkersHelper.GetMarkupsPack(data); }
    }

    /// <summary>
    /// Set together with the replacement in SetReplacementData.
    /// </summary>
    public vim.Marker.Comment selectedComment { get; private set; }

    //effective version of data, either replacement or normal one
    public vim.Marker selectedData
    {
        get
        {
            if (replacement == null)
            {
                return data;
            }

            return replacement;
        }
    }

    /// <summary>
    /// History mode lasts until SetReplacementData is called with a null record.
    /// </summary>
    public bool IsInHistoryMode()
    {
        return replacement != null;
    }

    private SceneIssueBase gameObj;

    private vim.Marker replacement;

    /// <summary>
    /// Cache for GuidString. The flag, not the string, marks whether the cache is filled, so the
    /// GUID is converted once and is not re-read even if data is later reassigned.
    /// </summary>
    private string _guidString = string.Empty;
    private bool filledGuidString;

    public string GuidString
    {
        get
        {
            if (!filledGuidString)
            {
                filledGuidString = true;
                _guidString = data.GUID.ToString();
            }

            return _guidString;
        }
    }

    /// <summary>
    /// Null when no 3D position can be derived from the effective record. A null value prevents or
    /// removes the scene object.
    /// </summary>
    public Vector3? issuePos { get; private set; }

    /// <summary>
    /// Snapshots compared by the Check methods and reset by RefreshCheckableValuesFromData.
    /// </summary>
    private bool lastCheckedHadNotifications = false;
    private IssueGameObjsctVisibilityProp gameObjectVisibility;
    private IssueGameObjectSelectedProp gameObjectSelection;
    private DateTime lastCheckedCommentDate;
    private DateTime lastCheckedUpdateDate;

    /// <summary>
    /// Inputs to the combined visibility and selection properties. Each change on them triggers
    /// RefreshVisiblityAndSelection.
    /// </summary>
    public EventedProperty<bool> IsPassedFilter = new EventedProperty<bool>();
    public EventedProperty<bool> IsSelectedInMainList = new EventedProperty<bool>();
    public EventedProperty<bool> IsSelectedInStamp3d = new EventedProperty<bool>();
    /// <summary>
    /// Set only by CreateGameObject and DestroyGameObject. Together with issuePos, it decides
    /// whether a scene object should exist.
    /// </summary>
    private bool canHaveGameObject;


    /// <summary>
    /// The position is computed first while canHaveGameObject is still false, so no scene object is
    /// created here. The snapshots taken next make every Check method return false until data
    /// changes.
    /// </summary>
    public MarkerComponent(
        vim.Marker markerData,
        IHasValue<bool> hideAllIssues,
        IHasValue<bool> isShowAllSettingsOn,
        IHasValue<bool> isIssueTrackerMode,
        IHasValue<bool> isStamp3dMode)
    {
        data = markerData;

        //generating position for issue
        RefreshIssuePosition();

        lastCheckedHadNotifications = MarkersHelper.HasAnyNotification(data);
        lastCheckedCommentDate = data.Commented;
        lastCheckedUpdateDate = data.Updated;
        gameObjectVisibility = new IssueGameObjsctVisibilityProp(
            hideAllIssues,
            isShowAllSettingsOn,
            isIssueTrackerMode,
            isStamp3dMode,
            IsPassedFilter,
            IsSelectedInMainList,
            IsSelectedInStamp3d);
        gameObjectVisibility.OnChanged += GameObjectVisibility_OnChanged;

        gameObjectSelection = new IssueGameObjectSelectedProp(
            isIssueTrackerMode,
            isStamp3dMode,
            IsSelectedInMainList,
            IsSelectedInStamp3d);
        gameObjectSelection.OnChanged += GameObjectSelection_OnChanged;

        // Each local input change re-evaluates both combined properties.
        IsPassedFilter.OnChanged += x =>
        {
            RefreshVisiblityAndSelection();
        };
        IsSelectedInMainList.OnChanged += x =>
        {
            RefreshVisiblityAndSelection();
        };
        IsSelectedInStamp3d.OnChanged += x =>
        {
            RefreshVisiblityAndSelection();
        };
    }

    public void RefreshVisiblityAndSelection()
    {
        gameObjectVisibility.Refresh();
        gameObjectSelection.Refresh();
    }

    /// <summary>
    /// Passing null for newData leaves history mode. The position is recomputed from the new
    /// effective record, but an existing scene object is not recreated, so its kind and name stay
    /// those of the record it was built from.
    /// </summary>
    public void SetReplacementData(vim.Marker newData, vim.Marker.Comment comment)
    {
        replacement = newData;
        selectedComment = comment;

        RefreshIssuePosition();
    }

    /// <summary>
    /// Allows a scene object. It appears only once issuePos has a value, possibly later through
    /// RefreshIssuePosition.
    /// </summary>
    public void CreateGameObject()
    {
        canHaveGameObject = true;
        RefreshGameObject();
    }

    /// <summary>
    /// Removes any scene object and keeps it from being recreated until CreateGameObject is called
    /// again.
    /// </summary>
    public void DestroyGameObject()
    {
        canHaveGameObject = false;
        RefreshGameObject();
    }

    public void RefreshIssuePosition()
    {
        issuePos = MarkersHelper.TryGetIssue3dPos(selectedData);
        RefreshGameObject();
    }

    /// <summary>
    /// The colour comes from data.Status looked up in the statuses table. Nothing happens before a
    /// scene object exists.
    /// </summary>
    public void SetStatusColor(vim.Marker.StatusEnum status)
    {
        if (gameObj != null)
        {
            var c = MarkersHelper.statuses[data.Status].color;
            gameObj.SetColor(c);
        }
    }

    /// <summary>
    /// Reports only a transition from no notifications to some. If notifications were already
    /// present at the last snapshot, this stays false. It never updates the snapshot itself.
    /// </summary>
    public bool CheckHasNotificationsChanged()
    {
        return !lastCheckedHadNotifications &&
               MarkersHelper.HasAnyNotification(data);
    }

    /// <summary>
    /// True whenever data.Updated differs from the snapshot, whether it moved later or earlier.
    /// </summary>
    public bool CheckUpdateDateChanged()
    {
        return lastCheckedUpdateDate != data.Updated;
    }

    public bool CheckCommentDateChanged()
    {
        return lastCheckedCommentDate != data.Commented;
    }

    /// <summary>
    /// Call after handling a change, so the Check methods return false until data changes again.
    /// </summary>
    public void RefreshCheckableValuesFromData()
    {
        RefreshLastCheckedNotifications();
        lastCheckedUpdateDate = data.Updated;
        lastCheckedCommentDate = data.Commented;
    }

    public void RefreshLastCheckedNotifications()
    {
        lastCheckedHadNotifications = MarkersHelper.HasAnyNotification(data);
    }

    /// <summary>
    /// Creates an object when one is allowed, a position exists and none is present. Destroys it
    /// when it is not allowed or there is no position. Then moves any remaining object to issuePos.
    /// The kind is chosen from the effective record in this order: stamp with clashes, plain stamp,
    /// clashes with rclash set, other clashes, plain marker.
    /// </summary>
    void RefreshGameObject()
    {
        if (canHaveGameObject && issuePos.HasValue)
        {
            if (gameObj == null)
            {
                if (StampsHelper.IsStamp(selectedData))
                {
                    if (MarkersHelper.HasClashes(selectedData))
                    {
                        gameObj = Markers2.CreateNewClashStampGO();
                        gameObj.name = "ClashStamp " + selectedData.Id;
                    }
                    else
                    {
                        gameObj = Markers2.CreateStampGO();
                        gameObj.name = "Stamp " + selectedData.Id;
                    }
                }
                else if (MarkersHelper.HasClashes(selectedData))
                {
                    if(selectedData.rclash != null)
                    {
                        gameObj = Markers2.CreateNewClashGO();
                        gameObj.name = "NewClash " + selectedData.Id;
                    }
                    else
                    {
                        gameObj = Markers2.CreateOldClashGO();
                        gameObj.name = "OldClash " + selectedData.Id;
                    }
                }
                else
                {
                    gameObj = Markers2.CreateMarkerGO();
                    gameObj.name = "Marker " + selectedData.Id;
                }

                // A new object gets its colour, visibility and selection view here, because
                // earlier OnChanged calls had no object to update.
                gameObj.SetIssue(this);
                SetStatusColor(data.Status);
                RefreshMarkerVisible();
                RefreshBubbleSelectedView();
                DisableScreenshot.Call();
            }
        }

        else if (gameObj != null)
        {
            gameObj.ToggleSelectView(false);
            UnityEngine.Object.Destroy(gameObj.gameObject);
            gameObj = null;
        }

        // Runs for fresh and existing objects alike, so a position change also moves an object
        // that already exists.
        if (gameObj != null)
        {
            if (issuePos.HasValue)
            {
                gameObj.transform.position = issuePos.Value;
            }
        }
    }

    private void GameObjectVisibility_OnChanged(bool obj)
    {
        RefreshMarkerVisible();
    }

    private void RefreshMarkerVisible()
    {
        if (gameObj != null)
        {
            gameObj.ToggleVisible(gameObjectVisibility.Value);
            DisableScreenshot.Call();
        }
    }

    private void GameObjectSelection_OnChanged(bool obj)
    {
        RefreshBubbleSelectedView();
    }

    private void RefreshBubbleSelectedView()
    {
        if (gameObj != null)
        {
            gameObj.ToggleSelectView(gameObjectSelection.Value);
            DisableScreenshot.Call();
        }
    }
}
