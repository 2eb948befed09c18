/*
 * Sends account-related web requests through Web.RequestTry, parses the JSON replies and queues
 * callbacks on vim.MainThreadActions. The login state of Procore, Box and Forge is updated from
 * three places: the connection-list reply, notifier operations and logout, which resets all three.
 * It also turns a project's JSON into a vim.ProjectExternalLinks object.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using LitJson;


namespace amazon.lib
{
    public class AccountManager
    {
        /// <summary>
        /// Make request for getting user info
        /// </summary>
        /// <param name="userId">user id</param>
        /// <param name="answer">server answer delegate</param>
        public static void RequestGetUserInfo(string userId, Action<ResultInfo, vim.UserInfo, bool> answer)
        {
            // A null or empty id fails at once with BAD_INPUT_PARAMETERS. No request is sent, and
            // the callback runs directly on the calling thread with a null user and true as its
            // third argument.
            if (string.IsNullOrEmpty(userId))
            {
                if (answer != null)
                {
                    answer(new ResultInfo(Result.BAD_INPUT_PARAMETERS, null, null), null, true);
                }

                return;
            }

            // Parameters are given as a flat name/value array, here {"id", userId}. The reply is
            // parsed inside this callback, and only the answer is deferred to the main thread.
            Web.RequestTry(
                Web.Methods.userGet,
                (resInfo, data, CompletedSynchronously) =>
                {
                    vim.UserInfo user = null;
                    
                    try
                    {
                        // On OK the JSON becomes a UserInfo. On failure any reply body is kept as
                        // text in resInfo.info so the caller can see what the server said.
                        if (resInfo.res == Result.OK)
                        {
                            user = new vim.UserInfo(data);
                        }
                        else if (data != null)
                        {
                            resInfo.info = data.ToString();
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // An exception thrown while parsing replaces the result with the one built
                        // by ProcessAsyncExceptionInfo, so the caller gets an error result instead
                        // of the exception.
                        resInfo = RevisionControl.ProcessAsyncExceptionInfo(ex);
                    }

                    if (answer != null)
                    {
                        // The lambda captures resInfo and user only after parsing or error
                        // handling has finished, so the values it delivers are final.
                        vim.MainThreadActions.Add(() => answer(resInfo, user, CompletedSynchronously));
                    }
                },
                new[] { "id", userId });
        }

        internal static void RequestExternalServiceConnections(Action<ResultInfo> answer)
        {
            Web.RequestTry(
                Web.Methods.externalServiceConnections,
                (resInfo, data, CompletedSynchronously) =>
                {
                    // Unlike RequestGetUserInfo, parsing runs inside the queued action, so every
                    // setLogged call below also happens on the main-thread queue.
                    vim.MainThreadActions.Add(() =>
                    {
                        // These flags mean a service appeared in the reply, not that it is logged
                        // in. Any service not seen is reset to logged out afterwards. Example: a
                        // reply listing only "box" with status ok marks Box logged in with its
                        // name and login, then sets Procore and Forge to false with null details.
                        bool isProcoreLogged = false;
                        bool isBoxLogged = false;
                        bool isForgeLogged = false;

                        // When the result is not OK or the reply is not an array, the loop is
                        // skipped and all three services end up reset to logged out.
                        if (resInfo.IsOk && data.IsArray)
                        {
                            foreach (Object obj in (IEnumerable)data)
                            {
                                JsonData item = obj as JsonData;
                                String service;
                                int status;

                                // Entries without both "service" and "status" are skipped. An
                                // entry whose status is not ok still sets its flag, so that
                                // service is marked logged out but keeps the name and login from
                                // the entry.
                                if (item.TryGetValue("service", out service) && item.TryGetValue("status", out status))
                                {
                                    string name = null;
                                    string login = null;
                                    JsonData userInfo;
                                    // Name and login stay null when the entry has no userInfo
                                    // object.
                                    if (item.TryGetValue("userInfo", out userInfo))
                                    {
                                        userInfo.TryGetValue("name", out name);
                                        userInfo.TryGetValue("login", out login);
                                    }

                                    if (service == "procore")
                                    {
                                        Procore.setLogged(status == (int)global::Notifier.protocol.ExternalServiceOperation_ExternalServiceOperationStatus.ok, name, login);
                                        isProcoreLogged = true;
                                    }
                                    else if (service == "box")
                                    {
                                        Box.setLogged(status == (int)global::Notifier.protocol.ExternalServiceOperation_ExternalServiceOperationStatus.ok, name, login);
                                        isBoxLogged = true;
                                    }
                                    else if (service == "forge")
                                    {
                                        Forge.setLogged(status == (int)global::Notifier.protocol.ExternalServiceOperation_ExternalServiceOperationStatus.ok, name, login);
                                        isForgeLogged = true;
                                    }
                                }
                            }
                        }

                        if (!isProcoreLogged)
                            Procore.setLogged(false, null, null);

                        if (!isBoxLogged)
                            Box.setLogged(false, null, null);

                        if (!isForgeLogged)
                            Forge.setLogged(false, null, null);

                        // The answer is called whether or not the request succeeded, after the
                        // three services' state has already been updated.
                        if (answer != null)
                        {
                            answer(resInfo);
                        }

                    });
                },
                new string[] { });
        }

        internal static void RequestExternalServiceConnectionDelete(string service, Action<ResultInfo> answer)
        {
            // The parameter array pairs Web.PROJECT_ID_TAG with the service value. The reply is
            // ignored, and no login state changes here; only the result is passed on.
            Web.RequestTry(
                Web.Methods.externalServiceConnectionDelete,
                (resInfo, response, CompletedSynchronously) =>
                {
                    if (answer != null)
                    {
                        vim.MainThreadActions.Add(() => answer(resInfo));
                    }
                },
                new string[] { Web.PROJECT_ID_TAG, service });
        }

        internal static void OnConnectionEstablished()
        {
            // The list is refreshed only when a user is logged in and that user's state is
            // Created. The null callback means only the setLogged side effects matter.
            if (vim.UserInfo.IsLogin && vim.UserInfo.CurrentUser.State == vim.UserInfo.UserState.Created)
                RequestExternalServiceConnections(null);
        }

        internal static void OnCurrentUserLogout(bool doesErrorHappen)
        {
            // Logout clears all three services whatever the value of doesErrorHappen.
            Procore.setLogged(false, null, null);
            Box.setLogged(false, null, null);
            Forge.setLogged(false, null, null);
        }

        internal static void OnExternalService_Operation(global::Notifier.protocol.ExternalServiceOperation op)
        {
            // Only the init, reconnection and status_update codes change state. Other codes, and
            // service names other than the three known ones, are ignored.
            switch (op.code)
            {
                case (int)global::Notifier.protocol.ExternalServiceOperation_Code.init:
                case (int)global::Notifier.protocol.ExternalServiceOperation_Code.reconnection:
                case (int)global::Notifier.protocol.ExternalServiceOperation_Code.status_update:
                    if (op.service == "procore")
                        Procore.setLogged(op.status == (int)global::Notifier.protocol.ExternalServiceOperation_ExternalServiceOperationStatus.ok, op.name, op.login);
                    else if (op.service == "box")
                        Box.setLogged(op.status == (int)global::Notifier.protocol.ExternalServiceOperation_ExternalServiceOperationStatus.ok, op.name, op.login);
                    else if (op.service == "forge")
                        Forge.setLogged(op.status == (int)global::Notifier.protocol.ExternalServiceOperation_ExternalServiceOperationStatus.ok, op.name, op.login);

                    break;
            }
        }

        internal static vim.ProjectExternalLinks ProjectExternalLinksFromJson(JsonData json)
        {
            // Null input gives null. JSON that has none of the keys still gives an empty
            // ProjectExternalLinks whose members are null.
            if (json == null)
                return null;

            vim.ProjectExternalLinks pel = new vim.ProjectExternalLinks();
            JsonData parent;

            if (json.TryGetValue("procore", out parent))
            {
                // The Procore object is created whenever the key exists, and each field is copied
                // only if present, so missing fields keep their defaults.
                pel.procore = new vim.ProjectExternalLinks.Procore();
                {
                    string tmpStr;
                    long tmpLong;
                    JsonData JSonconnectionSettings;

                    if (parent.TryGetValue("relatedId", out tmpLong))
                        pel.procore.relatedId = tmpLong;

                    if (parent.TryGetValue("externalCompanyName", out tmpStr))
                        pel.procore.externalCompanyName = tmpStr;

                    if (parent.TryGetValue("externalProjectName", out tmpStr))
                        pel.procore.externalProjectName = tmpStr;

                    if (parent.TryGetValue("externalCompanyId", out tmpLong))
                        pel.procore.externalCompanyId = tmpLong;

                    // Connection settings are read only when they are an object, not an array.
                    // They are converted by writing the node back to JSON text and mapping it with
                    // JsonMapper.
                    if (parent.TryGetValue("externalConnectionSettings", out JSonconnectionSettings) && JSonconnectionSettings != null && !JSonconnectionSettings.IsArray)
                        pel.procore.externalConnectionSettings = JsonMapper.ToObject<vim.ProjectExternalLinks.Procore.ConnectionSettings>(JSonconnectionSettings.ToJson());
                }
            }

            if (json.TryGetValue("box", out parent))
            {
                {
                    JsonData jsonShortcuts;

                    // Box is created only for a non-empty shortcuts array, so a "box" entry with
                    // no shortcuts leaves pel.box null.
                    if (parent.TryGetValue("shortcuts", out jsonShortcuts) && jsonShortcuts != null && jsonShortcuts.IsArray && jsonShortcuts.Count > 0)
                    {
                        pel.box = new vim.ProjectExternalLinks.Box();
                        pel.box.shortcuts = JsonMapper.ToObject<List<vim.ProjectExternalLinks.Shortcut>>(jsonShortcuts.ToJson());
                    }
                }
            }

            if (json.TryGetValue("forge", out parent))
            {
                // Forge ids are read as strings, where Procore uses long ids.
                pel.forge = new vim.ProjectExternalLinks.Forge();
                {
                    string tmpStr;

                    if (parent.TryGetValue("relatedIdString", out tmpStr))
                        pel.forge.relatedIdString = tmpStr;

                    if (parent.TryGetValue("externalCompanyName", out tmpStr))
                        pel.forge.externalCompanyName = tmpStr;

                    if (parent.TryGetValue("externalProjectName", out tmpStr))
                        pel.forge.externalProjectName = tmpStr;

                    if (parent.TryGetValue("externalCompanyIdString", out tmpStr))
                        pel.forge.externalCompanyIdString = tmpStr;
                }
            }

            return pel;
        }
    }
}
