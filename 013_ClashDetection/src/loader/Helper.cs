/*
 * Translates raw storage results into CDE status codes and file results, and builds the
 * user-facing download error texts. Convert2CdeResult decides the status, attaches a
 * FileLoadResult whenever a wrapped path exists, and adds an extra reason string. The
 * DownloadFileError methods format messages with or without a file name.
 */
using UnityEngine;
using embedded_viewer;
using aux;

namespace loader
{
    public static class Helper
    {
        /// <summary>
        /// SUCCESS needs both a Success code and a non-empty path. A path with a non-success code
        /// is kept as an offline copy carrying the sync date, so NoInternetAccess with a cached
        /// path yields OFFLINE plus a FileLoadResult whose isOffline is true.
        /// </summary>
        public static CdePathResult Convert2CdeResult(this AmazonFileResult resultInfo)
        {
            amazon.lib.Result amaRes = resultInfo.amazonResult.res;
            string path = resultInfo.path;
            CdeResult result = Convert2CdeResult(amaRes, !string.IsNullOrEmpty(path));

            FileLoadResult? fileRes = null;
            NN<string>? dataPath = GeneralHelper.CreateNN(path);
            // Whether fileRes is set depends only on the wrapped path, not on the status.
            if (dataPath != null)
            {
                if (amaRes == amazon.lib.Result.Success)
                {
                    fileRes = FileLoadResult.CreateLastVersion(dataPath.Value);
                }
                else
                {
                    fileRes = new FileLoadResult(dataPath.Value, true, resultInfo.syncDate);
                }
            }

            string extraReason = GetExtraReason(amaRes);

            Debug.Log($"{resultInfo.amazonResult} -> {result} path: {resultInfo.path ?? "null"}, extra: {extraReason ?? ""}, sync: {resultInfo.syncDate?.ToString() ?? "null"}");

            return new CdePathResult(fileRes, result, extraReason);
        }

        /// <summary>
        /// Returns a custom message only for CdeWorksOnlyForNonLocalVersion in a local project, and
        /// null for Success and UnExpectedError. Every other code, including that one in a
        /// non-local project, returns its enum name, such as "NotFound".
        /// </summary>
        public static string GetExtraReason(amazon.lib.Result result)
        {
            if (result == amazon.lib.Result.CdeWorksOnlyForNonLocalVersion)
            {
                if (LoadedProject.Instance?.IsLocal ?? false)
                {
                    return "CDE works only for non-local projects";
                }
            }

            if (result == amazon.lib.Result.Success || result == amazon.lib.Result.UnExpectedError)
            {
                return null;
            }

            return result.ToString();
        }

        /// <summary>
        /// Checks run in a fixed order: Success with usable data, then offline, no access, provider
        /// unavailable and not logged in, and otherwise unknown. Success with dataIsOk false
        /// matches none of these sets and becomes UNKNOWN_ERROR.
        /// </summary>
        public static CdeResult Convert2CdeResult(amazon.lib.Result result, bool dataIsOk = true)
        {
            CdeResult cdeResult;

            if (result == amazon.lib.Result.Success && dataIsOk)
            {
                cdeResult = CdeResult.SUCCESS;
            }
            //Internet Connection Issue or offline mode error
            else if (IsOfflineResult(result))
            {
                cdeResult = CdeResult.OFFLINE;
            }
            //Authentication Issue
            else if (IsNoAccessResult(result))
            {
                cdeResult = CdeResult.NO_ACCESS;
            }
            //Cde Server Is Not Avaliable
            else if (result == amazon.lib.Result.CdeProviderNotAvailable)
            {
                cdeResult = CdeResult.SERVER_ERROR;
            }
            //not logged in
            else if (IsNoLoginResult(result))
            {
                cdeResult = CdeResult.NO_LOGIN;
            }
            //USER unknown errors
            else
            {
                    cdeResult = CdeResult.UNKNOWN_ERROR;
            }

            return cdeResult;
        }

        /// <summary>
        /// NotFound and FileNameNotFoundOnCloud are grouped with Unauthorized, so a missing file
        /// reports NO_ACCESS.
        /// </summary>
        public static bool IsNoAccessResult(amazon.lib.Result result)
        {
            return result == amazon.lib.Result.Unauthorized || result == amazon.lib.Result.NotFound ||
                   result == amazon.lib.Result.FileNameNotFoundOnCloud;
        }
        
        public static bool IsNoLoginResult(amazon.lib.Result result)
        {
            return result == amazon.lib.Result.NeedLogin || result == amazon.lib.Result.NeedReestablish ||
                   result == amazon.lib.Result.NeedCdeAuthorization;
        }
        
        public static bool IsOfflineResult(amazon.lib.Result result)
        {
            return result == amazon.lib.Result.NoInternetAccess || result == amazon.lib.Result.FileIsNotFoundAndNetworkUnavailable;
        }

        public static string DownloadFileError_Unexpected(string optionalFilename = null, string optionalExtraReason = null)
        {
            // Falls back to the generic unexpected text when no extra reason is given.
            string reason = !string.IsNullOrEmpty(optionalExtraReason) ? optionalExtraReason : UserText.UnexpectedErrorSimple;

            return GetDownloadError(reason, optionalFilename);
        }

        public static string DownloadFileError_Offline(string optionalFilename = null)
        {
            return GetDownloadError(UserText.NoInternetConnection, optionalFilename);
        }

        public static string DownloadFileError_Server(string optionalFilename = null, string optionalExtraReason = null)
        {
            // The extra reason is inserted into the network-error format; without one, the simple
            // network text is used.
            string reason = !string.IsNullOrEmpty(optionalExtraReason) ? string.Format(UserText.NetworkErrorFormat, optionalExtraReason) : UserText.NetworkErrorSimple;

            return GetDownloadError(reason, optionalFilename);
        }

        public static string DownloadFileError_NoAccess(string optionalFilename = null)
        {
            return GetDownloadError(UserText.CDEFileNotFound, optionalFilename);
        }

        public static string DownloadFileError_NoLogin(NN<ICde> cde, string optionalFilename = null)
        {
            // The not-logged-in wording comes from the given CDE through CdeHelper.
            return GetDownloadError(CdeHelper.GetNotLoggedInText(cde), optionalFilename);
        }

        public static string SheetError_BodyNull(string optionalFilename = null)
        {
            if (!string.IsNullOrEmpty(optionalFilename))
            {
                return string.Format(UserText.SheetBodyNullFormat, optionalFilename);
            }
            else
            {
                return string.Format(UserText.SheetBodyNullSimple);
            }
        }

        /// <summary>
        /// Uses the format that takes a file name when one is present, and otherwise the
        /// reason-only format.
        /// </summary>
        private static string GetDownloadError(string reason, string optionalFilename = null)
        {
            if (!string.IsNullOrEmpty(optionalFilename))
            {
                return string.Format(UserText.FailedToDownload_File_Reason, optionalFilename, reason);
            }
            else
            {
                return string.Format(UserText.FailedToDownload_Reason, reason);
            }
        }
    }
}
