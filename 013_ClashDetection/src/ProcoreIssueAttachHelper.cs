/*
 * Tracks issues whose Procore detach was requested. Each stays pending until Markers2 reports a
 * change to it or the messages queue reports a Procore error for it, and events are raised on
 * request and on failure.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using aux;
using messagesqueue;
using ui.common;
using vim;

public class ProcoreIssueAttachHelper {
    Dictionary<Guid, MarkerComponent> markersWaitingForChanges;

    public event Action<MarkerComponent> OnIssueAttachStateRequestedToChange;
    public event Action<MarkerComponent, ResultInfo> OnIssueAttachStateFailedToChange;

    public ProcoreIssueAttachHelper() {
        markersWaitingForChanges = new Dictionary<Guid, MarkerComponent>();

        Singleton<Markers2>.Instance.OnMarkersChanged += HandleMarkersChanged;
        LSingleton<MessagesQueue>.Instance.OnProcoreErrorAdded += HandleProcoreError;
    }

    public void DetachFromProcore(MarkerComponent issue) {
        // Dictionary.Add throws ArgumentException if this issue's GUID is already pending.
        markersWaitingForChanges.Add(issue.data.GUID, issue);
        vim.Marker.api.ProcoreDetach(issue.data);

        OnIssueAttachStateRequestedToChange?.Invoke(issue);
    }

    public bool IsWaitingForAttachStateChange(MarkerComponent issue) {
        // An issue also counts as waiting while its data is uploading the Procore field.
        return markersWaitingForChanges.ContainsKey(issue.data.GUID) || (issue.data.UploadingFields & vim.Marker.Field.Procore) != 0;
    }

    void HandleProcoreError(MarkerError error) {
        var op = error.operation;
        // The failing operation's input marker is preferred; errors for GUIDs that are not pending
        // are ignored.
        var data = op.in_marker != null ? op.in_marker : op.out_marker;

        if(!markersWaitingForChanges.TryGetValue(data.GUID, out var issue))
            return;

        markersWaitingForChanges.Remove(data.GUID);
        OnIssueAttachStateFailedToChange?.Invoke(issue, op.ResInfo);
    }

    void HandleMarkersChanged(List<Markers2.IssueChange> changes, bool allIssuesPositionChanged) {
        // Any reported change to an issue ends its wait, whichever field changed.
        foreach(var change in changes)
            markersWaitingForChanges.Remove(change.issue.data.GUID);
    }
}
