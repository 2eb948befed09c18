/*
 * Turns a failed download or sync result into a localized skip/retry prompt and returns the user's
 * choice through a callback. Each SkipRequest overload first checks skipAllCache, then builds a
 * message that names the item and adds a reason from GetReason. It passes that message to
 * ShowConfirmation, which queues a dialog on MainThreadActions; the pressed button calls answer
 * with true to skip or null to retry. Choosing Skip All stores All in skipAllCache, so later
 * requests on the same instance answer true at once, with no dialog. GetServiceNameUI resolves the
 * readable provider name that GetReason puts into cloud-related messages.
 */
using System;
using System.Collections.Generic;
using ralveto;
using vim;
using amazon.lib;
using System.Linq;
using aux;
using @async;

public abstract class SkipContextBase
{
    protected enum InterraptionTypeEnum
    {
        Unknown, InternetErrors, IOErrors, All
    }

    /// <summary>
    /// Per-instance record of a Skip All choice: ShowConfirmation adds to it, each
    /// CommonSkipContext request reads it first, and nothing here clears it, so it lasts as long as
    /// the context object does.
    /// </summary>
    protected readonly ISet<InterraptionTypeEnum>
        skipAllCache = new HashSet<InterraptionTypeEnum>();

    /// <summary>
    /// Implementations report the decision through answer: true skips the failed item and null
    /// retries it. The callback may run before SkipRequest returns (cached Skip All, or no message)
    /// or later, when the user presses a dialog button.
    /// </summary>
    public abstract void SkipRequest(ralveto.Project prj, ralveto.Project.IContent content, vim.ItemLocation itemLocation, ResultInfo resInfo, Action<bool?> answer);

    public abstract void SkipRequest(ralveto.Project prj, long? folder_id, long? file_id, amazon.lib.Procore.File file, amazon.lib.Procore.FileVersion fileVersion, ResultInfo resInfo, System.Action<bool?> answer);
    public abstract void SkipRequest(ralveto.Project prj, amazon.lib.Box.ItemShort itemShort, amazon.lib.Box.FileVersionShort fileVersion, ResultInfo resInfo, System.Action<bool?> answer);
    public abstract void SkipRequest(ralveto.Project prj, string folder_id, string file_id, amazon.lib.Forge.ItemInfo itemInfo, amazon.lib.Forge.VersionInfo versionInfo, ResultInfo resInfo, System.Action<bool?> answer);

    public abstract void SkipRequest(MarkerAPI api, ResultInfo resInfo, Action<bool?> answer);
    public abstract void SkipRequest(MarkerAPI api, MarkerAPI.TaskExportFile.Operation operation, ResultInfo resInfo, Action<bool?> answer);
    /// <summary>
    /// Takes Action&lt;bool&gt; because its dialog has no Retry button; in the shown implementation
    /// answer only ever receives true.
    /// </summary>
    public abstract void SkipUnlinkFromCDE(ralveto.Project.Sheet sheets, ResultInfo resInfo, System.Action<bool> answer);

    public static string GetReason(Result result, string serviceNameUI)
        => GetReason(result, null, serviceNameUI);
    /// <summary>
    /// Maps a Result code to a localized reason for the user; serviceNameUI fills the {0} slot only
    /// in the network, unexpected and unauthorized OCED cases. For example, OCED_NETWORK_ERROR with
    /// serviceNameUI "Cloud" gives the localized "Can't connect to Cloud". Codes not listed return
    /// an empty string.
    /// </summary>
    public static string GetReason(Result result, string details, string serviceNameUI)
    {
        switch (result)
        {
            case Result.OCED_NETWORK_ERROR:
                return string.Format(UserText.GetLocalizedString("Can't connect to {0}"), serviceNameUI);
            case Result.OCED_UNEXPECTED_ERROR:
                return string.Format(UserText.GetLocalizedString("{0} returned an unexpected error"), serviceNameUI);
            case Result.OCED_UNAUTHORIZED:
                return string.Format(UserText.GetLocalizedString("Logged out {0}"), serviceNameUI);
            case Result.SQLITE_DB_ERROR:
                return $"{UserText.GetLocalizedString("Request to the local database failed")}";
            case Result.SQLITE_INVALID_PATH:
                return $"{UserText.GetLocalizedString("The path to the shared location of the project is invalid")}";
            case Result.INTERNET_NO_CONNECTION:
            case Result.NETWORK_NO_SIGNAL:
                return $"{UserText.GetLocalizedString("No internet connection")}";
            case Result.OCED_ACCESS_FORBIDDEN:
                return $"{UserText.GetLocalizedString("Access to the cloud based file is forbidden")}";
            case Result.OS_OUT_OF_MEMORY:
                return $"{UserText.GetLocalizedString("Your device ran out of RAM")}";
            case Result.OCED_ENTITY_IS_MISSING:
                return $"{UserText.GetLocalizedString("Cloud based file is missing")}";
            case Result.TEE_SERVER_NOT_FOUND:
                return $"{UserText.GetLocalizedString("Failed to connect to the connector app on PC")}";
            case Result.OCED_INVALID_ARGUMENTS:
                return $"{UserText.GetLocalizedString("Server didn't accept the request parameters")}";
            case Result.OCED_INTERNAL_SERVER_ERROR:
                return $"{UserText.GetLocalizedString("Server error")}";
            case Result.OCED_API_MISMATCH:
                return $"{UserText.GetLocalizedString("The application tried to connect to the wrong version of the server API")}";
            case Result.IO_ERROR:
                return $"{UserText.GetLocalizedString("Input/output error")}";
            case Result.OCED_EXPIRED_AUTH_CODE:
                return $"{UserText.GetLocalizedString("Your login credentials expired")}";
            case Result.OCED_FORBIDDEN:
                return $"{UserText.GetLocalizedString("You don't have enough rights to perform the action")}";
            // details is appended after a period only when it is non-empty, so details "timeout"
            // yields "Unexpected Error. timeout".
            case Result.UNEXPECTED_ERROR:
                return string.IsNullOrEmpty(details)
                    ? $"{UserText.GetLocalizedString("Unexpected Error")}"
                    : $"{UserText.GetLocalizedString("Unexpected Error")}. {details}";
            default:
                return string.Empty;
        }
    }
    /// <summary>
    /// When the code has no mapped message and the result is not OK, falls back to the UserInfo
    /// text, so an unmapped failure still shows some text; an OK result with no mapping stays
    /// empty.
    /// </summary>
    public static string GetReason(ResultInfo info, string serviceNameUI)
    {
        var reason = GetReason(info.res, serviceNameUI);
        if (string.IsNullOrEmpty(reason) && !info.IsOk)
            reason = info.UserInfo;
        return reason;
    }

    /// <summary>
    /// A null location, or one that is not a CDE link, is reported as "Unknown" without any
    /// provider lookup.
    /// </summary>
    public static string GetServiceNameUI(ItemLocation location = null)
    {
        if (location is null || !location.IsCDELink)
            return "Unknown";

        return GetServiceNameUI(location.cde_provider);
    }

    public static string GetServiceNameUI(ralveto.Project.Sheet sheet)
    {
        // A missing sheet, body or link carries null through the chain, so a null provider reaches
        // the string overload.
        var cdeLink = sheet?.body?.GetCDELink(ralveto.Project.ContentSubtype.Sheet);
        return GetServiceNameUI(cdeLink?.Provider);
    }

    public static string GetServiceNameUI(string serviceName)
    {
        // Provider strings that CdeHelper does not recognize come back unchanged; recognized ones
        // become the type's readable name.
        var type = CdeHelper.GetCdeType(serviceName);
        return type == null ? serviceName : type.ProviderReadable();
    }

    /// <summary>
    /// Names the kind of item in download-failure messages; codes not listed return an empty
    /// string, which leaves that slot blank.
    /// </summary>
    protected static string GetItem(MarkerAPI.TaskExportFile.Operation.Code code)
    {
        switch (code)
        {
            case MarkerAPI.TaskExportFile.Operation.Code.SyncComments:
                return $"{UserText.GetLocalizedString("comments")}";
            case MarkerAPI.TaskExportFile.Operation.Code.Snapshot:
            case MarkerAPI.TaskExportFile.Operation.Code.SnapshotSmall:
                return $"{UserText.GetLocalizedString("snapshot")}";
            case MarkerAPI.TaskExportFile.Operation.Code.AttachmentSmall:
                return $"{UserText.GetLocalizedString("document attachment")}";
            case MarkerAPI.TaskExportFile.Operation.Code.CDELink:
            case MarkerAPI.TaskExportFile.Operation.Code.Attachment:
                return $"{UserText.GetLocalizedString("attachment")}";
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Builds the dialog in a local function and queues it through MainThreadActions.Add instead of
    /// showing it at once, so answer runs only when a button is pressed. Skip All records All in
    /// skipAllCache and then answers true, Skip answers true, and Retry answers null.
    /// </summary>
    protected virtual void ShowConfirmation(string msg, Action<bool?> answer)
    {
        void action() =>
            Trace.Instance.Message(msg, new InterruptionViewParams
            {
                iconType = @async.IconTypeEnum.Confirmation,
                DecisionTitle1 = UserText.SkipAll,
                DecisionReaction1 = () =>
                {
                    skipAllCache.Add(InterraptionTypeEnum.All);
                    answer(true);
                },
                DecisionTitle2 = UserText.Skip,
                DecisionReaction2 = () => answer(true),
                DecisionTitle3 = UserText.Retry,
                DecisionReaction3 = () => answer(null),
            });

        MainThreadActions.Add(action);
    }

    /// <summary>
    /// Two-button variant for callers that take a plain bool: there is no Retry, so every outcome
    /// answers true, and Skip All still suppresses later prompts.
    /// </summary>
    protected virtual void ShowConfirmation(string msg, Action<bool> answer)
    {
        void action() =>
            Trace.Instance.Message(msg, new InterruptionViewParams
            {
                iconType = @async.IconTypeEnum.Confirmation,
                DecisionTitle1 = UserText.SkipAll,
                DecisionReaction1 = () =>
                {
                    skipAllCache.Add(InterraptionTypeEnum.All);
                    answer(true);
                },
                DecisionTitle2 = UserText.Skip,
                DecisionReaction2 = () => answer(true)
            });

        MainThreadActions.Add(action);
    }
}

public sealed class CommonSkipContext : SkipContextBase
{
    /// <summary>
    /// Picks a message by the runtime type of content, testing the branches in order. The empty
    /// Trumb/TrackContent branch, and any content type that matches no branch, leave msg empty, so
    /// the item is skipped without a prompt.
    /// </summary>
    public override void SkipRequest(
        Project prj,
        Project.IContent content,
        vim.ItemLocation itemLocation,
        ResultInfo resInfo,
        Action<bool?> answer)
    {
        // A previous Skip All ends every request here, before any message is built; the other
        // overloads repeat the same check.
        if (skipAllCache.Contains(InterraptionTypeEnum.All))
        {
            answer(true);
            return;
        }

        var msg = string.Empty;

        if (content is Project.CadContent)
        {
            // No location is passed, so GetServiceNameUI() yields "Unknown"; an OCED network error
            // then reads "Can't connect to Unknown".
            msg = string.Format(
                UserText.GetLocalizedString("Failed to download editor scene: {0}"),
                GetReason(resInfo.res, GetServiceNameUI()));
        }
        else if (content is Project.ViewerSceneContent)
        {
            msg = string.Format(
                UserText.GetLocalizedString("Failed to download 3D scene: {0}"),
                GetReason(resInfo.res, GetServiceNameUI()));
        }
        else if (content is Project.Trumb || content is Project.TrackContent)
        {

        }
        else if (content is Project.SheetContent sheetContent)
        {
            var document = prj.GetSheetByContent(sheetContent);
            // The sheet's display name is the last element of its path; if no sheet is found for
            // this content, the name is empty.
            var fileName = document?.path[document.path.Count-1] ?? string.Empty;
            var serviceNameUI = GetServiceNameUI(itemLocation);

            // Without a CDE provider the shorter message is used; with one, the provider's
            // readable name appears both in the text and inside the reason.
            msg = itemLocation.cde_provider == null
                ? string.Format(UserText.GetLocalizedString("Failed to download sheet '{0}': {1}"), fileName, GetReason(resInfo.res, serviceNameUI))
                : string.Format(UserText.GetLocalizedString("Failed to download sheet content for the sheet '{0}' from {1}: {2}"), fileName, serviceNameUI, GetReason(resInfo.res, serviceNameUI));
        }
        else if (content is Project.ItemContent)
        {
            msg = string.Format(
                UserText.GetLocalizedString("Failed to download project settings: {0}"),
                GetReason(resInfo.res, GetServiceNameUI()));
        }

        // An empty message means there is nothing to ask about, so the item is skipped without a
        // dialog.
        if (string.IsNullOrEmpty(msg))
        {
            answer(true);
            return;
        }

        ShowConfirmation(msg, answer);
    }

    public override void SkipRequest(Project prj, long? folder_id, long? file_id, amazon.lib.Procore.File file, amazon.lib.Procore.FileVersion fileVersion, ResultInfo resInfo, Action<bool?> answer)
    {

        if (skipAllCache.Contains(InterraptionTypeEnum.All))
        {
            answer(true);
            return;
        }

        // The provider name comes from ProcoreHelper's configured CDE, not from the request
        // arguments.
        var serviceNameUI = ProcoreHelper.GetCde().nn.ProviderReadable();

        string item = String.Empty;
        string name = String.Empty;

        // Chooses the label and name by priority: a file object first, then folder_id, then
        // file_id, otherwise the root folder. For example, a null file with folder_id 42 gives the
        // folder label and no name, so the shorter format without quotes is used.
        if (file != null)
        {
            item = UserText.Document;
            name = file.name;
        }
        else if (folder_id != null)
        {
                item = UserText.FolderInfo;
        }
        else if (file_id != null)
        {
            item = UserText.Document;
        }
        else
        {
            item = UserText.FolderInfo;
            name = "root folder";
        }

        var msg =
            string.IsNullOrEmpty(name) ?
                string.Format(UserText.GetLocalizedString("Failed to download {0} from {1}: {2}"), item, serviceNameUI, GetReason(resInfo.res, serviceNameUI))
            :
                string.Format(UserText.GetLocalizedString("Failed to download {0} '{1}' from {2}: {3}"), item, name, serviceNameUI, GetReason(resInfo.res, serviceNameUI));

        ShowConfirmation(msg, answer);
    }

    public override void SkipRequest(ralveto.Project prj, amazon.lib.Box.ItemShort itemShort, amazon.lib.Box.FileVersionShort fileVersion, ResultInfo resInfo, Action<bool?> answer)
    {

        if (skipAllCache.Contains(InterraptionTypeEnum.All))
        {
            answer(true);
            return;
        }

        var serviceNameUI = BoxHelper.GetCde().nn.ProviderReadable();

        // The item supplies its own name, so this overload has no root-folder fallback; an empty
        // name selects the shorter format.
        string item = BoxHelper.CheckIsFolder(itemShort) ? UserText.FolderInfo : UserText.Document;
        string name = itemShort.name;

        var msg =
            string.IsNullOrEmpty(name) ?
                string.Format(UserText.GetLocalizedString("Failed to download {0} from {1}: {2}"), item, serviceNameUI, GetReason(resInfo.res, serviceNameUI))
            :
                string.Format(UserText.GetLocalizedString("Failed to download {0} '{1}' from {2}: {3}"), item, name, serviceNameUI, GetReason(resInfo.res, serviceNameUI));

        ShowConfirmation(msg, answer);
    }
    public override void SkipRequest(Project prj, string folder_id, string file_id, amazon.lib.Forge.ItemInfo itemInfo, amazon.lib.Forge.VersionInfo versionInfo, ResultInfo resInfo, Action<bool?> answer)
    {

        if (skipAllCache.Contains(InterraptionTypeEnum.All))
        {
            answer(true);
            return;
        }

        string item = string.Empty;
        string name = string.Empty;

        // Uses the same priority as the overload above, except that the name comes from
        // itemInfo.displayName.
        if (itemInfo != null)
        {
            item = UserText.Document;
            name = itemInfo.displayName;
        }
        else if (folder_id != null)
        {
            item = UserText.FolderInfo;
        }
        else if (file_id != null)
        {
            item = UserText.Document;
        }
        else
        {
            item = UserText.FolderInfo;
            name = "root folder";
        }

        var serviceNameUI = BoxHelper.GetCde().nn.ProviderReadable();

        var msg =
            string.IsNullOrEmpty(name) ?
                string.Format(UserText.GetLocalizedString("Failed to download {0} from {1}: {2}"), item, serviceNameUI, GetReason(resInfo.res, serviceNameUI))
            :
                string.Format(UserText.GetLocalizedString("Failed to download {0} '{1}' from {2}: {3}"), item, name, serviceNameUI, GetReason(resInfo.res, serviceNameUI));

        ShowConfirmation(msg, answer);
    }

    public override void SkipRequest(MarkerAPI api, ResultInfo resInfo, Action<bool?> answer)
    {
        if (skipAllCache.Contains(InterraptionTypeEnum.All))
        {
            answer(true);
            return;
        }

        // An empty service name is passed, so reasons that include a service name leave that slot
        // blank.
        var reason = GetReason(resInfo.res, string.Empty);
        var msg = string.Format(UserText.GetLocalizedString("Operation failed: {0}"), reason);
        ShowConfirmation(msg, answer);
    }
    public override void SkipRequest(MarkerAPI api, MarkerAPI.TaskExportFile.Operation operation, ResultInfo resInfo, Action<bool?> answer)
    {
        if (skipAllCache.Contains(InterraptionTypeEnum.All))
        {
            answer(true);
            return;
        }

        var code = operation.code;
        // The way to avoid open Retry Dialog if the operation failed with this specific result code
        switch (code)
        {
            case MarkerAPI.TaskExportFile.Operation.Code.Snapshot:
            case MarkerAPI.TaskExportFile.Operation.Code.SnapshotSmall:
            case MarkerAPI.TaskExportFile.Operation.Code.CDELink:
            case MarkerAPI.TaskExportFile.Operation.Code.Attachment:
                // Only these four codes are skipped silently, and only for a missing entity or
                // forbidden access; SyncComments, AttachmentSmall and every other result go on to
                // the dialog.
                if (resInfo.res == Result.OCED_ENTITY_IS_MISSING
                    || resInfo.res == Result.OCED_ACCESS_FORBIDDEN)
                {
                    answer(true);
                    return;
                }
                break;
        }

        var markupID = operation.marker.Id;
        var title = operation.marker.Title;

        // The non-breaking space keeps the item word and "of" on one line. The provider comes from
        // the operation's CDE link when there is one; otherwise null goes to GetServiceNameUI.
        var msg =
            string.Format(UserText.GetLocalizedString("Failed to download {0}\u00A0of the issue {1} '{2}': {3}"), GetItem(code), markupID, title, GetReason(resInfo.res, GetServiceNameUI(operation.cde_link?.Provider)));
        ShowConfirmation(msg, answer);
    }

    public override void SkipUnlinkFromCDE(
        ralveto.Project.Sheet sheet,
        ResultInfo resInfo,
        Action<bool> answer)
    {
        if (skipAllCache.Contains(InterraptionTypeEnum.All))
        {
            answer(true);
            return;
        }

        // The reason names the provider from the sheet's own CDE link, and the two-button dialog
        // is chosen because answer is a plain bool.
        var reason = GetReason(resInfo.res, GetServiceNameUI(sheet));
        var msg = string.Format(UserText.GetLocalizedString("Operation failed: {0}"), reason);
        ShowConfirmation(msg, answer);
    }
}
