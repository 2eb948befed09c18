/*
 * Static helpers for the clash-detection panels. They convert between the clash service's review
 * statuses, the marker issue statuses and the panel's review and aggregate statuses. They also
 * produce localized captions for enums, report a marker's load state through callbacks, and build
 * text for exports and lists. GetAggregateStatus for a clash is the central step: it picks a
 * source by marker state and either uses the review status or delegates to the marker-status
 * overload, whose output TryGetIssueStatus maps back. The three join helpers share one lazily
 * created StringBuilder and clear it before and after each use.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ClashDetection.ResultsPanel;
using ClashDetection.TestPanel;
using static ralveto.Project.Props5.Search;

namespace ClashDetection
{
    public static class ClashDetectionDataHelper
    {
        /// <summary>
        /// Outcome passed to TryLoadMarker's callback. Marker is filled only by the second
        /// constructor, which TryLoadMarker uses only for the Loaded state, so every other state
        /// carries a null marker.
        /// </summary>
        public struct LoadMarkerResult
        {
            public eMarkerState State;
            public vim.Marker Marker;
            
            public LoadMarkerResult(eMarkerState state)
            {
                State = state;
                Marker = null;
            }
            
            public LoadMarkerResult(eMarkerState state, vim.Marker marker)
            {
                State = state;
                Marker = marker;
            }
        }

        /// <summary>
        /// Captions for the archive or delete action and its confirmation. IsValid stays false in
        /// the default value that GetCaptionsForArchiveTests returns for a null or empty list, so
        /// callers can tell that no captions were built.
        /// </summary>
        public struct ArchiveCaptionsHolder
        {
            public string ButtonCaption;
            public string WarningCaption;
            public string WarningOkButtonCaption;
            public bool IsValid;
        }

        private const string comaSeparator = ",";
        private const string pointSeparator = ".";
        private static StringBuilder _strBuilder;
        /// <summary>
        /// Created on first use and shared by GetSumOfStringsWithoutDuplicates, JoinListOfStrings
        /// and ConvertGridsListToString. Each clears it before and after building, so no text
        /// carries over between calls; because they share one buffer, none of them may run inside
        /// another.
        /// </summary>
        private static StringBuilder strBuilder => _strBuilder ?? (_strBuilder = new StringBuilder());
        
        /// <summary>
        /// Maps the clash service's review status to the panel's. Any value outside the three known
        /// ones falls back to NotReviewed, while the reverse mapping, GetClashReviewStatus, falls
        /// back to REVIEWED.
        /// </summary>
        public static ResultsPanel.eReviewStatus GetReviewStatus(Evvirel.Clashes.ClashReviewStatus status)
        {
            switch (status)
            {
                case Evvirel.Clashes.ClashReviewStatus.APPROVED:
                    return ResultsPanel.eReviewStatus.Approved;
                case Evvirel.Clashes.ClashReviewStatus.NOT_REVIEWED:
                    return ResultsPanel.eReviewStatus.NotReviewed;
                case Evvirel.Clashes.ClashReviewStatus.REVIEWED:
                    return ResultsPanel.eReviewStatus.Reviewed;
                default:
                    return ResultsPanel.eReviewStatus.NotReviewed;
            }
        }

        /// <summary>
        /// Reports only through the callback, synchronously. An empty id gives a single None. Any
        /// other id first gives Loading, then either Loaded with the marker or Deleted, so a
        /// non-empty id always yields two callbacks. A null callback is allowed, and the call then
        /// has no visible effect.
        /// </summary>
        public static void TryLoadMarker(Guid guid, Action<LoadMarkerResult> onChangedState)
        {
            var currentState = ResultsPanel.eMarkerState.None;
            if (guid == Guid.Empty)
            {
                currentState = ResultsPanel.eMarkerState.None;
                if (onChangedState != null)
                    onChangedState(new LoadMarkerResult(currentState));
                return;
            }
            
            currentState = ResultsPanel.eMarkerState.Loading;
            if (onChangedState != null)
                onChangedState(new LoadMarkerResult(currentState));

            // A null result here is reported as Deleted; no other lookup is tried.
            var loadedMarker = vim.Marker.api.GetLoaded(guid);
            if (loadedMarker != null)
            {
                currentState = ResultsPanel.eMarkerState.Loaded;
                if (onChangedState != null)
                    onChangedState(new LoadMarkerResult(currentState, loadedMarker));
                return;
            }
            
            currentState = ResultsPanel.eMarkerState.Deleted;
            if (onChangedState != null)
                onChangedState(new LoadMarkerResult(currentState));

            return;
        }

        /// <summary>
        /// Approved uses the Ignored text. States other than the three handled ones give an empty
        /// string.
        /// </summary>
        public static string GetCaption(this ResultsPanel.eClashState state)
        {
            var result = string.Empty;
            switch (state)
            {
                case ResultsPanel.eClashState.Clashing:
                    result = aux.UserText.ClashDetection_ResultPanel_Clashing;
                    break;
                case ResultsPanel.eClashState.Approved:
                    result = aux.UserText.ClashDetection_ResultPanel_Ignored;
                    break;
                case ResultsPanel.eClashState.Resolved:
                    result = aux.UserText.ClashDetection_ResultPanel_Resolved;
                    break;
            }

            return result;
        }

        /// <summary>
        /// Returns wrapper.Children only when the item is flagged as a group and is a
        /// ClashDetectionGroupDataWrapper; in every other case it returns null, so callers must
        /// null-check.
        /// </summary>
        public static List<ClashBase> TryGetSubclashes(this ClashBase clashData)
        {
            return clashData.IsGroup && clashData is ClashDetectionGroupDataWrapper wrapper
                ? wrapper.Children
                : null;
        }
        
        /// <summary>
        /// Same rule as the ClashBase overload, applied through the interface.
        /// </summary>
        public static List<ClashBase> TryGetSubclashes(this IClashData clashData)
        {
            return clashData.IsGroup && clashData is ClashDetectionGroupDataWrapper wrapper
                ? wrapper.Children
                : null;
        }

        /// <summary>
        /// Chooses the status source by marker state. None uses the review status, Loading and
        /// Deleted map directly, and Loaded uses the marker's issue status through the other
        /// overload. Any other combination, such as Loaded with a null TargetMarker or an unmapped
        /// review status, logs an error and returns NotReviewed.
        /// </summary>
        public static ResultsPanel.eAggregateStatus GetAggregateStatus(this IClashData clashData)
        {
            ResultsPanel.eAggregateStatus? resultPanelStatus = null;
            var markerState = clashData.MarkerState;
            if (markerState == ResultsPanel.eMarkerState.None)
            {
                var reviewStatus = clashData.ReviewStatus;
                if (reviewStatus == ResultsPanel.eReviewStatus.NotReviewed)
                {
                    resultPanelStatus = ResultsPanel.eAggregateStatus.NotReviewed;
                }
                else if (reviewStatus == ResultsPanel.eReviewStatus.Reviewed)
                {
                    resultPanelStatus = ResultsPanel.eAggregateStatus.Reviewed;
                }
                else if (reviewStatus == ResultsPanel.eReviewStatus.Approved)
                {
                    resultPanelStatus = ResultsPanel.eAggregateStatus.Approved;
                }
            }
            else if (markerState == ResultsPanel.eMarkerState.Loading)
            {
                resultPanelStatus = ResultsPanel.eAggregateStatus.Loading;
            }
            else if (markerState == ResultsPanel.eMarkerState.Loaded && clashData.TargetMarker != null)
            {
                var issueStatus = clashData.TargetMarker.Status;
                var wasAutoClosed = clashData.TargetMarker.StatusIsAuto;
                resultPanelStatus = GetAggregateStatus(issueStatus, wasAutoClosed);
            }
            else if (markerState == ResultsPanel.eMarkerState.Deleted)
            {
                resultPanelStatus = ResultsPanel.eAggregateStatus.Deleted;
            }
            
            if (resultPanelStatus == null)
            {
                UnityEngine.Debug.LogErrorFormat("Cannot collect status for {0} with markerState {1}; will default to {2}",
                    clashData, markerState, ResultsPanel.eAggregateStatus.NotReviewed);
                return ResultsPanel.eAggregateStatus.NotReviewed;
            }

            return resultPanelStatus.Value;
        }

        /// <summary>
        /// Converts a marker issue status. Closed splits by isAuto, so (Closed, true) gives
        /// AutoClosed and (Closed, false) gives ManualClosed. A status outside the four handled
        /// ones logs an error and returns NotReviewed.
        /// </summary>
        public static ResultsPanel.eAggregateStatus GetAggregateStatus(vim.Marker.StatusEnum issueStatus, bool isAuto)
        {
            ResultsPanel.eAggregateStatus? resultPanelStatus = null;
            if (issueStatus == vim.Marker.StatusEnum.Open)
            {
                resultPanelStatus = ResultsPanel.eAggregateStatus.Open;
            }
            else if (issueStatus == vim.Marker.StatusEnum.InProgress)
            {
                resultPanelStatus = ResultsPanel.eAggregateStatus.InProgress;
            }
            else if (issueStatus == vim.Marker.StatusEnum.Solved)
            {
                resultPanelStatus = ResultsPanel.eAggregateStatus.Solved;
            }
            else if (issueStatus == vim.Marker.StatusEnum.Closed)
            {
                resultPanelStatus = isAuto
                    ? ResultsPanel.eAggregateStatus.AutoClosed
                    : ResultsPanel.eAggregateStatus.ManualClosed;
            }

            if (resultPanelStatus == null)
            {
                UnityEngine.Debug.LogErrorFormat(
                    "Cannot collect clash result status for issueStatus {0}, wasAutoClosed {1}", issueStatus, isAuto);
                return ResultsPanel.eAggregateStatus.NotReviewed;
            }

            return resultPanelStatus.Value;
        }

        /// <summary>
        /// Inverse of the marker-status overload, for marker-backed statuses only. Both closed
        /// variants return Closed, so the auto flag is lost on a round trip. Review, loading and
        /// deleted statuses such as NotReviewed or Deleted return null.
        /// </summary>
        public static vim.Marker.StatusEnum? TryGetIssueStatus(this eAggregateStatus clashResultStatus)
        {
            switch (clashResultStatus)
            {
                case eAggregateStatus.Open:
                    return vim.Marker.StatusEnum.Open;
                case eAggregateStatus.InProgress:
                    return vim.Marker.StatusEnum.InProgress;
                case eAggregateStatus.Solved:
                    return vim.Marker.StatusEnum.Solved;
                case eAggregateStatus.AutoClosed:
                case eAggregateStatus.ManualClosed:
                    return vim.Marker.StatusEnum.Closed;
                default:
                    return null;
            }
        }
        
        /// <summary>
        /// Clearance maps to the Hard text and ClearanceCylinder to the Clearance text. An
        /// unhandled test type logs an error and gives an empty string, unlike the filter captions
        /// below, which return null.
        /// </summary>
        public static string GetCaption(this Evvirel.Clashes.TestTypeEnum type)
        {
            switch (type)
            {
                case Evvirel.Clashes.TestTypeEnum.Clearance:
                    return aux.UserText.ClashDetection_ClashingType_Hard;
                case Evvirel.Clashes.TestTypeEnum.ClearanceCylinder:
                    return aux.UserText.ClashDetection_ClashingType_Clearance;
                case Evvirel.Clashes.TestTypeEnum.ClearanceProximity:
                    return aux.UserText.ClashDetection_ClashingType_ClearanceHorVert;
                case Evvirel.Clashes.TestTypeEnum.ConnectToleranceCylinder:
                    return aux.UserText.ClashDetection_ClashingType_Tolerance;
                case Evvirel.Clashes.TestTypeEnum.ConnectToleranceProximity:
                    return aux.UserText.ClashDetection_ClashingType_ToleranceHorVert;
                case Evvirel.Clashes.TestTypeEnum.DirectlyAbove:
                    return aux.UserText.ClashDetection_ClashingType_DirectlyAbove;
                case Evvirel.Clashes.TestTypeEnum.DirectlyBelow:
                    return aux.UserText.ClashDetection_ClashingType_DirectlyBelow;
                default:
                    UnityEngine.Debug.LogError("Unhadled test type " + type);
                    return string.Empty;
            }
        }
        
        /// <summary>
        /// An unknown scope logs a warning and returns null, so callers must handle a missing
        /// caption.
        /// </summary>
        public static string GetCaption(this ClashResultFilterScope scope)
        {
            string result = null;
            switch (scope)
            {
                case ClashResultFilterScope.Groups:
                    result = aux.UserText.Filters_ClashResult_Groups;
                    break;
                case ClashResultFilterScope.Subclashes:
                    result = aux.UserText.Filters_ClashResult_Subclashes;
                    break;
                default:
                    UnityEngine.Debug.LogWarningFormat("Cannot localize clash result filter scope {0}", scope);
                    break;
            }

            return result;
        }
        
        /// <summary>
        /// None maps to the none-objects text. An unknown mode logs a warning and returns null.
        /// </summary>
        public static string GetCaption(this ClashResultEntitiesMatch entitiesMode)
        {
            string result = null;
            switch (entitiesMode)
            {
                case ClashResultEntitiesMatch.BothObjects:
                    result = aux.UserText.Filters_ClashResult_Match_BothObjects;
                    break;
                case ClashResultEntitiesMatch.AnyObject:
                    result = aux.UserText.Filters_ClashResult_Match_AnyObject;
                    break;
                case ClashResultEntitiesMatch.None:
                    result = aux.UserText.Filters_ClashResult_Match_NoneObjects;
                    break;
                default:
                    UnityEngine.Debug.LogWarningFormat("Cannot localize clash result entities filter mode {0}", entitiesMode);
                    break;
            }

            return result;
        }
        
        /// <summary>
        /// Covers all ten statuses that the two GetAggregateStatus overloads can return; any other
        /// value logs a warning and returns null.
        /// </summary>
        public static string GetCaption(this eAggregateStatus status)
        {
            string result = null;
            switch (status)
            {
                case eAggregateStatus.NotReviewed:
                    result = aux.UserText.Filters_Status_NotReviewed;
                    break;
                case eAggregateStatus.Reviewed:
                    result = aux.UserText.Filters_Status_Reviewed;
                    break;
                case eAggregateStatus.Approved:
                    result = aux.UserText.Filters_Status_Approved;
                    break;
                case eAggregateStatus.Open:
                    result = aux.UserText.Filters_Status_Open;
                    break;
                case eAggregateStatus.InProgress:
                    result = aux.UserText.Filters_Status_InProgress;
                    break;
                case eAggregateStatus.Solved:
                    result = aux.UserText.Filters_Status_Solved;
                    break;
                case eAggregateStatus.AutoClosed:
                    result = aux.UserText.Filters_Status_AutoClosed;
                    break;
                case eAggregateStatus.ManualClosed:
                    result = aux.UserText.Filters_Status_ManualClosed;
                    break;
                case eAggregateStatus.Deleted:
                    result = aux.UserText.Filters_Status_Deleted;
                    break;
                case eAggregateStatus.Loading:
                    result = aux.UserText.Filters_Status_Loading;
                    break;
                default:
                    UnityEngine.Debug.LogWarningFormat("Cannot localize clash result status {0}", status);
                    break;
            }

            return result;
        }

        /// <summary>
        /// The default DateTime counts as no value and gives null. Any other value is converted to
        /// local time here, before it is formatted.
        /// </summary>
        public static string DateTimeToString(DateTime dt)
        {
            if (dt == default(DateTime))
                return null;
            
            dt = dt.ToLocalTime();
            return Markers2.GetDateTimeStringNoLocalConvert(dt, true, false, " ");
        }

        public static string GetUserNameFromEMail(string email)
        {
            return aux.Singleton<services.AccountController>.Instance.GetUserName(email);
        }
        
        /// <summary>
        /// Formats the result as "name (email)". A null or empty email gives an empty string
        /// without looking up a name.
        /// </summary>
        public static string GetUserNameForExport(string userEmail)
        {
            if (string.IsNullOrEmpty(userEmail))
            {
                return string.Empty;
            }

            return $"{GetUserNameFromEMail(userEmail)} ({userEmail})";
        }

        /// <summary>
        /// Looks up the stamp by its abbreviation and formats it as "(ABR) desc". Empty input, or a
        /// stamp that isn't found, gives "".
        /// </summary>
        public static string GetStampNameForExport(string stampAbbreviation)
        {
            var stamp = string.IsNullOrEmpty(stampAbbreviation)
                ? null
                : aux.LSingleton<Stamps>.Instance.GetStampByABR(stampAbbreviation);
            return stamp == null ? "" : $"({stamp.ABR}) {stamp.desc}";
        }

        /// <summary>
        /// Reverse of GetReviewStatus. Unlike that method, unknown values fall back to REVIEWED,
        /// not NOT_REVIEWED.
        /// </summary>
        public static Evvirel.Clashes.ClashReviewStatus GetClashReviewStatus(this eReviewStatus revStatus)
        {
            switch (revStatus)
            {
                case eReviewStatus.Approved:
                    return Evvirel.Clashes.ClashReviewStatus.APPROVED;
                case eReviewStatus.NotReviewed:
                    return Evvirel.Clashes.ClashReviewStatus.NOT_REVIEWED;
                case eReviewStatus.Reviewed:
                    return Evvirel.Clashes.ClashReviewStatus.REVIEWED;
                default:
                    return Evvirel.Clashes.ClashReviewStatus.REVIEWED;
            }
        }

        /// <summary>
        /// Lazily yields each child's grid captions in list order through
        /// GetEnumsOfAllGridsCaptions. Duplicates across children are kept, and a null list yields
        /// nothing.
        /// </summary>
        public static IEnumerable<string> GetEnumOfAllGridsInChildren(List<ClashBase> Children)
        {
            if (Children != null)
                foreach (var child in Children)
                {
                    foreach (var gridCaption in GetEnumsOfAllGridsCaptions(child.ClosestGrid, 
                        child.GridsInProximity))
                    {
                        yield return gridCaption;
                    }
                }
        }

        /// <summary>
        /// Yields the closest grid first, then each proximity grid, each as "ItemA-ItemB"; for
        /// example, A and 3 give "A-3". Either argument may be null and is then skipped.
        /// </summary>
        public static IEnumerable<string> GetEnumsOfAllGridsCaptions(vim.SGrid closestGrid,
            IEnumerable<vim.SGridPair> grids)
        {
            if (closestGrid != null)
                yield return string.Concat(closestGrid.GridPair.ItemA, "-", closestGrid.GridPair.ItemB);
            if (grids != null)
                foreach (var grid in grids)
                {
                    yield return string.Concat(grid.ItemA, "-", grid.ItemB);
                }
        }

        /// <summary>
        /// Appends the distinct items to list without clearing it first. The order follows HashSet
        /// enumeration, which need not match input order, and items already in list are not checked
        /// for duplicates.
        /// </summary>
        public static void FillListWithUniqFields<T>(IEnumerable<T> enumeration, List<T> list)
        {
            var hashSet = new HashSet<T>();
            foreach (var item in enumeration)
            {
                hashSet.Add(item);
            }
            list.AddRange((IEnumerable<T>)hashSet);
        }
        
        /// <summary>
        /// Runs lazily: fieldGetter and condition run only as the result is enumerated, and run
        /// again on each new enumeration.
        /// </summary>
        public static IEnumerable<T2> GetEnumerationOfFields<T1, T2>(IEnumerable<T1> enumeration, Func<T1, T2> fieldGetter, Func<T2, bool> condition)
        {
            foreach (var val1 in enumeration)
            {
                T2 val2 = fieldGetter(val1);
                if (condition(val2))
                    yield return val2;
            }
        }
        
        /// <summary>
        /// Joins the non-empty captions with ", " in first-seen order; for example, ["B", "", "A",
        /// "B"] gives "B, A". Duplicates are detected by the set's default string equality, which
        /// is case-sensitive.
        /// </summary>
        public static string GetSumOfStringsWithoutDuplicates(IEnumerable<string> captionsEnum)
        {
            var result = string.Empty;
            var hashSet = new HashSet<string>();
            
            bool isFirstItem = true;
            strBuilder.Clear();

            foreach (var caption in captionsEnum)
            {
                if (string.IsNullOrEmpty(caption))
                    continue;
                if (hashSet.Contains(caption))
                    continue;

                hashSet.Add(caption);
                if (!isFirstItem)
                    strBuilder.Append(", ");
                strBuilder.Append(caption);
                isFirstItem = false;
            }

            result = strBuilder.ToString();
            strBuilder.Clear();
            
            return result;
        }
        
        /// <summary>
        /// Drops null or empty entries and duplicates, then sorts what is left with the supplied
        /// comparer.
        /// </summary>
        public static List<string> GetSortedListOfLevels(IEnumerable<string> captionsEnum, 
            Func<string, string, int> comparer)
        {
            var hashSet = new HashSet<string>();

            foreach (var item in captionsEnum)
            {
                if (string.IsNullOrEmpty(item))
                    continue;
                hashSet.Add(item);
            }
            
            var list = new List<string>(hashSet);
            list.Sort((a, b) => comparer(a, b));

            return list;
        }

        /// <summary>
        /// Joins every entry as it is, including empty strings and duplicates; for example, ["a",
        /// "", "b"] gives "a, , b". An empty list gives "".
        /// </summary>
        public static string JoinListOfStrings(List<string> list)
        {
            bool isFirstItem = true;
            strBuilder.Clear();

            foreach (var item in list)
            {
                if (!isFirstItem)
                    strBuilder.Append(", ");
                strBuilder.Append(item);
                isFirstItem = false;
            }

            var result = strBuilder.ToString();
            strBuilder.Clear();
            
            return result;
        }

        /// <summary>
        /// A null list gives "". Otherwise each pair becomes "ItemA-ItemB", joined with ", ", for
        /// example "A-1, B-2", and duplicates are kept.
        /// </summary>
        public static string ConvertGridsListToString(List<vim.SGridPair> grids)
        {
            if (grids == null)
                return string.Empty;

            bool isFirstItem = true;
            strBuilder.Clear();

            foreach (var gridPair in grids)
            {
                if (!isFirstItem)
                    strBuilder.Append(", ");
                strBuilder.Append(string.Concat(gridPair.ItemA, "-", gridPair.ItemB));
                isFirstItem = false;
            }

            var result = strBuilder.ToString();
            strBuilder.Clear();

            return result;
        }

        /// <summary>
        /// Parses with the current culture first. If that fails, every ',' and '.' is replaced by
        /// the culture's decimal separator and parsing is tried once more. With a ',' culture,
        /// "1.5" fails, becomes "1,5" and parses to 1.5. If both attempts fail, the result is 0,
        /// because TryParse sets the out value to 0.
        /// </summary>
        public static float ParseFloat(this string strValue)
        {
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            var numStyle = System.Globalization.NumberStyles.Float;
            float value = 0;
            
            const string comaSeparator = ",";
            const string pointSeparator = ".";

            if (!float.TryParse(strValue, numStyle, culture, out value))
            {
                var strResult = strValue;
                var decimalSeparator = culture.NumberFormat.NumberDecimalSeparator;
                if (decimalSeparator != comaSeparator)
                    strResult = strResult.Replace(comaSeparator, decimalSeparator); 
                if (decimalSeparator != pointSeparator)
                    strResult = strResult.Replace(pointSeparator, decimalSeparator);

                float.TryParse(strResult, numStyle, culture, out value);
            }

            return value;
        }

        /// <summary>
        /// Counts local and remote tests and chooses captions. A mix gives a combined
        /// delete/archive button and a warning formatted with both counts; for example, 2 local and
        /// 1 remote give (2, 1). All-local lists get delete captions and all-remote lists get
        /// archive captions.
        /// </summary>
        public static ArchiveCaptionsHolder GetCaptionsForArchiveTests(List<ClashTestDataWrapper> tests)
        {
            if (tests == null || tests.Count == 0)
            {
                return default;
            }

            var firstLocal = tests[0].Data.IsLocal;
            var isCommonListOfTests = true;

            // The first test is counted here because the loop starts at index 1 and compares each
            // later test against it.
            var localTestsCount = firstLocal ? 1 : 0;
            var remoteTestsCount = firstLocal ? 0 : 1;

            for (var i = 1; i < tests.Count; i++)
            {
                var isLocalTest = tests[i].Data.IsLocal;

                if (isLocalTest)
                    localTestsCount++;
                else
                    remoteTestsCount++;

                if (isLocalTest != firstLocal)
                    isCommonListOfTests = false;
            }

            var result = new ArchiveCaptionsHolder
            {
                IsValid = true
            };

            if (!isCommonListOfTests)
            {
                result.ButtonCaption = aux.UserText.Delete+"/"+aux.UserText.ClashTestPanel_ContextMenu_Archive.ToLower();
                result.WarningCaption = string.Format(aux.UserText.ClashDetection_ArchiveTests_Warning_MixCaption,
                    localTestsCount, remoteTestsCount);
                result.WarningOkButtonCaption = aux.UserText.Proceed;
                return result;
            }

            if (firstLocal)
            {
                result.ButtonCaption =  aux.UserText.Delete;
                result.WarningCaption =  string.Format(aux.UserText.ClashDetection_ArchiveTests_Warning_Delete, localTestsCount);
                result.WarningOkButtonCaption =  aux.UserText.Delete;
            }
            else
            {
                result.ButtonCaption =  aux.UserText.ClashTestPanel_ContextMenu_Archive;
                result.WarningCaption =  string.Format(aux.UserText.ClashDetection_ArchiveTests_Warning_Archive, remoteTestsCount);
                result.WarningOkButtonCaption =  aux.UserText.ClashTestPanel_ContextMenu_Archive;
            }

            return result;
        }

        /// <summary>
        /// A local test gets the new-test text. A locked test is reported as locked by the current
        /// user on this device, by the current user on another device, or by another user, with the
        /// lock author's name in bold. An unlocked test's text depends on whether the current user
        /// may lock it.
        /// </summary>
        public static string GetAccessStateCheckoutPanelCaption(ClashTestDataWrapper clashTest)
        {
            if (clashTest.Data.IsLocal)
                return aux.UserText.ClashDetection_ResultsPanel_Checkout_NewClashTest;

            if (clashTest.Data.IsLocked)
            {

                var isLockedByCurrentUser =
                    ClashTestsRightsHelper.IsClashTestsLockedByCurrentUser(clashTest,
                        ClashTestsRightsHelper.eLockType.LockedByMe);
                
                var isLockedOnCurrentDevice =
                    ClashTestsRightsHelper.IsClashTestsLockedByCurrentUser(clashTest,
                        ClashTestsRightsHelper.eLockType.LockedByMeOnThisDevice);

                var userName = MarkersHelper.GetUserName(clashTest.Data.LockAuthor);

                if (isLockedByCurrentUser)
                {
                    if (isLockedOnCurrentDevice)
                        return aux.UserText.ClashDetection_ResultsPanel_Checkout_LockedByUser;
                    else
                        return string.Format(
                            aux.UserText.ClashDetection_ResultsPanel_Checkout_LockedByUserOnAnotherDevice, "<b>",
                            "</b>");
                }

                return string.Format(aux.UserText.ClashDetection_ResultsPanel_Checkout_LockedByAnotherUser,
                    $"<b>{userName}</b>");
            }
            else
            {
                if (ClashTestsRightsHelper.CanCurrentUserLockTest(clashTest))
                    return aux.UserText.ClashDetection_ResultsPanel_Checkout_NotBlockedHasRights;
                else
                    return aux.UserText.ClashDetection_ResultsPanel_Checkout_NotBlockedHasntRights;
            }
        }

        /// <summary>
        /// A grid line counts as an X line when its name starts with a letter, so "A" qualifies and
        /// "1" does not. The name must not be empty.
        /// </summary>
        public static bool IsGridXLine(this SceneBuilder.GridMem gridLine)
        {
            return char.IsLetter(gridLine.name[0]);
        }
    }
}
