/*
 * Turns failed search results into error messages in the messages queue, at most once per error
 * category. Log maps each result code to a category and skips categories already reported. For a
 * new category it builds a reason text and posts it together with the search text and folder name
 * given at construction. A new instance starts with no categories reported.
 */
namespace cde.maingallery
{
    using amazon.lib;
    using aux;
    using loader;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A simple class allowing us to log all errors during Search
    /// only as a simple Toaster messages.
    /// </summary>
    public class SearchErrorOutput
    {
        /// <summary>
        /// The category picks the reason text and is also the key for suppressing repeats.
        /// </summary>
        public enum SearchError
        {
            OFFLINE, NOT_LOGGED_IN, FOLDER_NOT_FOUND, SERVER_ERROR, UNKNOWN_ERROR
        }

        private string searchRequest;
        private string searchFolderName;
        /// <summary>
        /// Reason text used for NOT_LOGGED_IN, supplied by the caller.
        /// </summary>
        private string notLoggedInText;

        /// <summary>
        /// We want to show every error in a certain collection only once
        /// </summary>
        private HashSet<SearchError> processedErrors;
        public SearchErrorOutput(string searchRequest,
                                 string searchFolderName,
                                 string notLoggedInText)
        {
            this.searchRequest = searchRequest;
            this.searchFolderName = searchFolderName;

            this.notLoggedInText = notLoggedInText;
            processedErrors = new HashSet<SearchError>();
        }

        public void Log(ResultInfo result)
        {
            // For example, three offline results produce one message, and a later server failure
            // still adds a second one, because only its category is new.
            var error = GetSearchError(result.res);

            if (!processedErrors.Contains(error))
            {
                LogNewMessage(error, result.UserInfo);
                // Recorded after posting, so any later result in the same category is dropped.
                processedErrors.Add(error);
            }
        }

        private void LogNewMessage(SearchError searchError,
            string userInfo = null)
        {
            var errorReason = GetErrorReasonText(searchError, userInfo);
            // Posted as an error under the Documents title, with the search text, folder name and
            // reason filling the format.
            LSingleton<messagesqueue.MessagesQueue>.Instance.AddSimpleMessage(messagesqueue.Severity.Error, UserText.Documents, UserText.CDESearchForXInFolderYFailedForSubfoldersReasonFormat, searchRequest, searchFolderName, errorReason);
        }

        private SearchError GetSearchError(Result result)
        {
            // The checks run in this order, so a result that matches several helpers gets the
            // first matching category.
            if (Helper.IsNoAccessResult(result))
            {
                return SearchError.FOLDER_NOT_FOUND;
            }
            else if (Helper.IsNoLoginResult(result))
            {
                return SearchError.NOT_LOGGED_IN;
            }
            else if (Helper.IsOfflineResult(result))
            {
                return SearchError.OFFLINE;
            }
            else if (result == Result.NetFail ||
                result == Result.SERVER_GENERAL_FAILURE)
            {
                // Only these two codes count as server errors; anything not matched so far becomes
                // UNKNOWN_ERROR.
                return SearchError.SERVER_ERROR;
            }

            return SearchError.UNKNOWN_ERROR;
        }

        private string GetErrorReasonText(SearchError error,
            string userInfo = null)
        {
            switch (error)
            {
                case SearchError.FOLDER_NOT_FOUND:
                    {
                        return UserText.CDEFolderNotFound;
                    }

                case SearchError.NOT_LOGGED_IN:
                    {
                        return notLoggedInText;
                    }

                case SearchError.OFFLINE:
                    {
                        return UserText.NoInternetConnection;
                    }

                case SearchError.SERVER_ERROR:
                    {
                        // The result's user info is inserted into the network error format.
                        return string.Format(UserText.NetworkErrorFormat, userInfo);
                    }


                case SearchError.UNKNOWN_ERROR:
                default:
                    {
                        // For unknown errors, the result's user info is the whole reason text.
                        return userInfo;
                    }
            }
        }
    }
}
