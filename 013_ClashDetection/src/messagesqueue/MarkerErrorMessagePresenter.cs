/*
 * Builds the source and label text shown in the message queue for a failed issue-marker operation.
 * GetLabelText splits on the operation code: Add failures go through GetFailOnIssueCreationText,
 * and every other code goes through GetFailedActionOnIssueText. Both paths look up the live marker
 * component by GUID to get its current id and title, falling back to the operation's own marker.
 * They fill a localized format with an action phrase, the id, a title cut to 48 characters and a
 * reason taken from the result code.
 */
using System;
using aux;
using vim;

namespace messagesqueue
{
    using Marker = vim.Marker;
    public class MarkerErrorMessagePresenter : BaseMessagePresenter<
        MarkerErrorMessage, MarkerErrorMessageView>
    {
        /// <summary>
        /// Titles longer than this are cut and get "..." appended, so a shown title is at most 51
        /// characters long.
        /// </summary>
        private const int MAX_VISIBLE_ISSUE_TITLE_LENGTH = 48;
        /// <summary>
        /// This buffer is reused by GetFailedMultipleChangesString, which clears it on every call,
        /// so it must not be shared with any other text being built at the same time.
        /// </summary>
        private readonly System.Text.StringBuilder buffer = new System.Text.StringBuilder(1024);

        public MarkerErrorMessagePresenter(MarkerErrorMessage data, MarkerErrorMessageView prefab)
            : base(data, prefab)
        {
        }

        protected override string GetSourceText()
        {
            return UserText.IssueTracker;
        }

        protected override string GetLabelText()
        {
            SMarkerOperation op = data.Data.operation;
            // The marker that was sent is preferred, and the returned marker is used when nothing
            // was sent; both go into the GUID lookup and the fallback title.
            SMarker marker = op.in_marker ?? op.out_marker;
            
            if (op.code == SMarkerOperation.Code.Add) {
                return GetFailOnIssueCreationText(op, marker);
            } else {
                return GetFailedActionOnIssueText(op, marker);
            }
        }

        private string GetFailOnIssueCreationText(SMarkerOperation op, SMarker marker) {
            // The live component is found by GUID. Its id and title win over the operation's
            // snapshot because they may have changed since the request was sent.
            MarkerComponent mk = Singleton<Markers2>.Instance.markers.Find(x => x.data.GUID == marker.GUID);
            int id = mk == null ? marker.id : mk.data.Id;
            // If no component exists, only the plain "failed to create" text with the snapshot
            // title is returned, and no reason is added.
            if (mk == null) {
                return string.Format(
                    UserText.MarkerErrorFailedToCreateIssueX,
                    GetTruncatedIssueTitle(marker)
                );
            }

            string reason = GetFailReasonString(op);
            string title = mk == null ? GetTruncatedIssueTitle(marker) : GetTruncatedIssueTitle(mk);

            // A NotInTransaction result is worded as a failed markup change, using the
            // change-actions format rather than the create format.
            if (op.ResInfo.res == amazon.lib.Result.NotInTransaction) {
                return string.Format(
                    UserText.MarkerErrorOnChangeActionsIdTitleReasonFormat,
                    UserText.MarkerErrorActionSetMarkup, id, title, reason
                );
            }

            return string.Format(
                UserText.MarkerErrorOnCreateIdTitleReasonFormat,
                id, title, reason
            );
        } 

        /// <summary>
        /// The failed action is described by GetFailedActionsString, for example "delete issue",
        /// and the reason by GetFailReasonString, filled together with the id and title.
        /// </summary>
        private string GetFailedActionOnIssueText(SMarkerOperation op, SMarker marker) {
            string reason = GetFailReasonString(op);

            string actions = GetFailedActionsString(op);

            MarkerComponent mk = Singleton<Markers2>.Instance.markers.Find(x => x.data.GUID == marker.GUID);
            string title = mk == null ? GetTruncatedIssueTitle(marker) : GetTruncatedIssueTitle(mk);
            int id = mk == null ? marker.id : mk.data.Id;

            return string.Format(
                UserText.MarkerErrorOnChangeActionsIdTitleReasonFormat,
                actions, id, title, reason
                );
        }

        /// <summary>
        /// Only AddComments, Change and Delete produce a specific phrase. Any other code, or an
        /// empty phrase from the helpers, falls back to the generic "apply some changes" text.
        /// </summary>
        private string GetFailedActionsString(SMarkerOperation op)
        {
            string result = string.Empty;

            switch (op.code)
            {
                case SMarkerOperation.Code.AddComments:
                    result = this.GetFailedCommentString(op);
                    break;
                case SMarkerOperation.Code.Change:
                    result = this.GetFailedChangesString(op);
                    break;
                case SMarkerOperation.Code.Delete:
                    result = UserText.MarkerErrorActionDeleteIssue;
                    break;
            }

            if (String.IsNullOrEmpty(result))
            {
                result = string.Format(
                    UserText.MarkerErrorActionApplyXChanges, UserText.MarkerErrorChangesSome
                );
            }

            return result;
        }

        private string GetFailedCommentString(SMarkerOperation op)
        {
            int commentsAddFails = 0;
            int attachCandFileFails = 0;
            int markupFails = 0;

            // Only indexes present in both lists are checked. For example, 3 comments with 2
            // results check just indexes 0 and 1.
            int count = op.in_comments.Count > op.results.Count ? op.results.Count : op.in_comments.Count;
            
            for (int i = 0; i < count; i++)
            {
                var comment = op.in_comments[i];
                if (!op.results[i].ResInfo.IsOk)
                {
                    if (comment.type == SMarker.Comment.CommentType.Text)
                    {
                        commentsAddFails++;
                    }
                    else if (comment.type == SMarker.Comment.CommentType.Attachment)
                    {
                        attachCandFileFails++;
                    }
                    else if (comment.type == SMarker.Comment.CommentType.Markups)
                    {
                        markupFails++;
                    }
                }
            }

            // Parts are joined with ", " in a fixed order: markup, then text comments, then
            // attachments. With 2 failed texts and 1 failed attachment, the result is the
            // add-2-comments phrase followed by ", " and the attach-1-file phrase. If nothing
            // failed, the result is empty.
            System.Text.StringBuilder result = new System.Text.StringBuilder();

            if (markupFails > 0)
            {
                result.Append(UserText.MarkerErrorActionChangeMarkup);
            }

            if (commentsAddFails > 0)
            {
                if (result.Length > 0)
                {
                    result.Append(", ");
                }
                result.Append(string.Format(UserText.MarkerErrorActionAddXComments, commentsAddFails));
            }
            if (attachCandFileFails > 0)
            {
                if (result.Length > 0)
                {
                    result.Append(", ");
                }
                result.Append(string.Format(UserText.MarkerErrorActionAttachXFiles, attachCandFileFails));
            }

            return result.ToString();
        }

        private string GetFailedChangesString(SMarkerOperation op)
        {
            if (op.uploading_fields == 0)
            {
                return string.Empty;
            }

            // x & (x - 1) is zero only when a single bit is set. For example, 4 & 3 = 0 takes the
            // single-field path, while 6 & 5 = 4 takes the multiple-field path.
            if ((op.uploading_fields & (op.uploading_fields - 1)) == 0)
            {
                return GetFailedSingleChangeString(op);
            }

            return GetFailedMultipleChangesString(op);
        }

        private string GetFailedSingleChangeString(SMarkerOperation op)
        {
            var changed = (Marker.Field)op.uploading_fields;
            if (changed == Marker.Field.CDELinks)
            {
                // A missing link list counts as zero. The difference between sent and returned
                // links is taken as the number of files that failed to attach. With 5 sent and 3
                // returned, it reports 2, and a zero or negative difference reports "some".
                int inCount = op.in_marker.cde_links == null ? 0 : op.in_marker.cde_links.items.Count;
                int outCount = op.out_marker == null || op.out_marker.cde_links == null ? 0 : op.out_marker.cde_links.items.Count;

                int count = inCount - outCount;
                if (count > 0)
                {
                    return string.Format(UserText.MarkerErrorActionAttachXFiles, count);
                }
                else
                {
                    return string.Format(UserText.MarkerErrorActionAttachXFiles, UserText.MarkerErrorChangesSome);
                }
            }
            else
            {
                string field = TypeHelper.change2string(changed);
                // A field with no readable name gives an empty string, which makes
                // GetFailedActionsString use its generic fallback.
                if (String.IsNullOrEmpty(field))
                {
                    return string.Empty;
                }
                return string.Format(UserText.MarkerErrorActionChangeFieldnameFormat, field);
            }
        }

        private string GetFailedMultipleChangesString(SMarkerOperation op)
        {
            int count = 0;
            var changed = (Marker.Field)op.uploading_fields;

            buffer.Clear();
            if (changed != Marker.Field.None)
            {
                buffer.Append(" (");
                // Every enum value other than None whose bits are all set in the mask is listed,
                // comma-separated and in enum order, inside parentheses. Each listed name adds one
                // to the count shown in the formatted text.
                foreach (var f in typeof(Marker.Field).GetEnumValues())
                {
                    var field = (Marker.Field)f;
                    if (field != Marker.Field.None && changed.HasFlag(field))
                    {
                        string fieldName = TypeHelper.change2string(field);

                        if (count > 0)
                        {
                            buffer.Append(", ");
                        }
                        buffer.Append(fieldName);
                        count++;
                    }
                }
                buffer.Append(")");
            }

            string fieldList = buffer.ToString();

            return string.Format(UserText.MarkerErrorActionApplyXChanges, count) + fieldList;
        }

        private string GetFailReasonString(SMarkerOperation op)
        {
            amazon.lib.ResultInfo resInfo = op.ResInfo;
            // Known result codes map to fixed localized reasons. Any other code falls back to the
            // result's own UserInfo text.
            switch (resInfo.res)
            {
                case amazon.lib.Result.InvalidParameters: return UserText.MarkerErrorReasonWrongParameters;
                case amazon.lib.Result.NoSuchMarker: return UserText.MarkerErrorReasonNoSuchMarker;
                case amazon.lib.Result.AccessDenied: return UserText.AccessDeniedReason;
                case amazon.lib.Result.TooBig: return UserText.MarkerErrorReasonRequestEntityTooLarge;
                case amazon.lib.Result.NotInTransaction: return UserText.MarkerErrorReasonIOError;
                case amazon.lib.Result.Ignored: return UserText.MarkerErrorReasonModificationIgnored;
                case amazon.lib.Result.TransactionTimeout: return UserText.MarkerErrorReasonModificationExpired;
            }
            return op.ResInfo.UserInfo;
        }

        private string GetTruncatedIssueTitle(SMarker marker)
        {
            string issueTitle = marker.title;
            return GetTruncatedIssueTitle(issueTitle);
        }

        private string GetTruncatedIssueTitle(MarkerComponent issue)
        {
            string issueTitle = issue.data.Title;
            return GetTruncatedIssueTitle(issueTitle);
        }

        /// <summary>
        /// A null title becomes an empty string, so the format calls never receive null.
        /// </summary>
        private string GetTruncatedIssueTitle(string issueTitle)
        {
            if (issueTitle == null)
            {
                return string.Empty;
            }
            if (issueTitle.Length > MAX_VISIBLE_ISSUE_TITLE_LENGTH)
            {
                issueTitle = issueTitle.Substring(0, MAX_VISIBLE_ISSUE_TITLE_LENGTH);
                issueTitle += "...";
            }
            return issueTitle;
        }
    }
}
