/*
 * Tracks one selected issue and the history comment it is showing, and asks Markers2 to swap the
 * issue's displayed view for the marker state at that comment. SelectComment first resets the
 * previously selected issue to its current state when a different issue is picked, then applies
 * the requested comment to the new one. A flag decides whether new comments on the selected issue
 * return its view to the latest state. Each view change sets that flag, and PrepareForNewMarkup
 * sets it back to true.
 */
using aux;
using vim;
using System.Linq;

public class IssueInHistory {
    public static IssueInHistory Instance => LSingleton<IssueInHistory>.Instance;
    private MarkerComponent selectedIssue;
    private bool IsChangeMarkupOnNewCommnets = true;

    public void ReturnToCurrentState(MarkerComponent issue) {
        SelectComment(issue);
    }

    public void SelectComment(MarkerComponent issue, vim.Marker.Comment comment = null) {
        if (issue == null) { return; }

        // Only a previous issue that is showing a history comment needs resetting; reselecting the
        // same GUID skips this.
        if (this.selectedIssue != null && this.selectedIssue.selectedComment != null) {
            if (issue == null || this.selectedIssue.GuidString != issue.GuidString) {
                SetIssueReplacementView(this.selectedIssue, null, changeMarkupOnNewCommnets : true);
            }
        }

        this.selectedIssue = issue;

        if (this.selectedIssue != null) {
            // Passing false clears the flag, so HandleMarkerCommentsAdded ignores this issue until
            // PrepareForNewMarkup re-arms it. A null comment means the latest state.
            SetIssueReplacementView(this.selectedIssue, comment, changeMarkupOnNewCommnets : false);
        }
    }

    public void HandleMarkerCommentsAdded(MarkerComponent marker) {
        if(IsChangeMarkupOnNewCommnets &&
            this.selectedIssue != null && marker != null &&
           this.selectedIssue.GuidString == marker.GuidString) {

                ReturnToCurrentState(marker);
            }
    }

    private void SetIssueReplacementView(MarkerComponent issue, vim.Marker.Comment toCmnt = null, bool changeMarkupOnNewCommnets = true) {
        IsChangeMarkupOnNewCommnets = changeMarkupOnNewCommnets;
        vim.Marker.Comment cmnt = null;
        vim.Marker state = null;
        if (toCmnt != null) {
            vim.Marker.Comment realCmnt;
            vim.Marker issueState = GetDataByComment(issue, out realCmnt, toCmnt);
            // A history state equal to the current data counts as no history view, so cmnt and
            // state stay null and the view is reset.
            if (realCmnt != null && issueState != null && issueState != issue.data) {
                cmnt = realCmnt;
                state = issueState;
            }
        }

        // Nothing is sent to Markers2 when the shown comment would not change; both being null
        // counts as the same.
        if (!IsSameComments(issue.selectedComment, cmnt)) {
            vim.Marker.Field changes = GetViewChanges(issue, issue.selectedComment, cmnt);
            // The statistic is recorded only when the switch alters some field and lands on a past
            // state.
            if (changes != (vim.Marker.Field)0 && state != null && issue.data != state) {
                Statistics.AddStat(StatActionType.UPV_ISSUE_TRACKER_SELECTED_COMMENT_IN_HISTORY);
            }
            Singleton<Markers2>.Instance.SetIssueReplacementView(issue, state, cmnt, changes);
        }
    }

    private bool IsSameComments(vim.Marker.Comment currentComment, vim.Marker.Comment toCmnt = null) {
        if (currentComment != null && toCmnt != null) {
            return currentComment.GUID == toCmnt.GUID;
        } else if (currentComment == null && toCmnt == null) {
            return true;
        } else {
            return false;
        }
    }

    private vim.Marker.Field GetViewChanges(MarkerComponent issue, vim.Marker.Comment cmnt1 = null, vim.Marker.Comment cmnt2 = null) {
        vim.Marker.Comment realCmnt1;
        vim.Marker.Comment realCmnt2;

        GetDataByComment(issue, out realCmnt1, cmnt1);
        GetDataByComment(issue, out realCmnt2, cmnt2);

        // If either side has no resolvable comment, no field counts as changed.
        if (realCmnt1 != null && realCmnt2 != null) {
            return vim.Marker.api.GetChanges(issue.data, realCmnt1, realCmnt2);
        } else {
            return 0;
        }
    }

    private vim.Marker GetDataByComment(MarkerComponent issue, out vim.Marker.Comment realComment, vim.Marker.Comment comment = null) {
        // With no comment, the current data is the state and its last comment, if there is one, is
        // the reference comment.
        if (comment == null) {
            realComment = null;
            if (issue.data.Comments != null && issue.data.Comments.Count > 0) {
                realComment = issue.data.Comments.Last();
            }
            return issue.data;
        }

        return vim.Marker.api.GetState(this.selectedIssue.data, comment, out realComment);
    }

    public void PrepareForNewMarkup(MarkerComponent issue) {
        if (issue != null && this.selectedIssue != null && this.selectedIssue.GuidString == issue.GuidString) {
            IsChangeMarkupOnNewCommnets = true;
        }
    }
}
