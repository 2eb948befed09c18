/*
 * Collects the user-facing titles and progress texts for clash detection, issue-tracker sync and
 * the combined run into one value. Each text comes from aux.UserText.GetLocalizedString, which is
 * passed the English wording. Get builds a new struct on every call and caches nothing. Entries
 * holding {0} or {1} are format templates, and callers fill those placeholders.
 */
using UnityEngine;

namespace ClashDetection
{
    public struct LocalizedStrings
    {
        // Base title for clash detection
        public string clashDetection;
        /// <summary>
        /// Template where {0} is the current test and {1} the number of tests; before localization,
        /// 2 and 5 give "Clash detection, 2 test out of 5."
        /// </summary>
        public string clashDetectionXofY;
        public string loadingIssues;
        public string detecting;
        public string grouping;
        public string closingUpdatingIssues;
        /// <summary>
        /// {0} takes the count of screenshots updated while existing clash issues are closed or
        /// updated.
        /// </summary>
        public string closingUpdatingIssuesScreenshots;
        public string runningAdvancedAutomation;
        public string newClashesFound;
        /// <summary>
        /// {0} is the total number of clashes found and {1} how many of them are new.
        /// </summary>
        public string clashesFoundSomeNew;
        public string syncToIT;
        public string syncToITXofY;
        /// <summary>
        /// {0} is the number of issues created so far and {1} the number to create.
        /// </summary>
        public string creatingNewIssues;
        public string processing;
        public string runAndSync;
        public string runAndSyncXofY;

        /// <summary>
        /// Assigns all sixteen fields, so none is left null. Each call repeats every lookup.
        /// </summary>
        public static LocalizedStrings Get()
        {
            LocalizedStrings strings = new LocalizedStrings()
            {
                clashDetection = aux.UserText.GetLocalizedString("Clash detection."),
                clashDetectionXofY = aux.UserText.GetLocalizedString("Clash detection, {0} test out of {1}."),
                syncToIT = aux.UserText.GetLocalizedString("Sync clashes with issue tracker."),
                syncToITXofY = aux.UserText.GetLocalizedString("Sync clashes with issue tracker, {0} test out of {1}."),
                runAndSync = aux.UserText.GetLocalizedString("Clash detection and sync to issue tracker."),
                runAndSyncXofY = aux.UserText.GetLocalizedString("Clash detection and sync to issue tracker, {0} test out of {1}."),

                loadingIssues = aux.UserText.GetLocalizedString("loading issues"),
                detecting = aux.UserText.GetLocalizedString("detecting:"),
                newClashesFound = aux.UserText.GetLocalizedString("{0} new clashes found."),
                clashesFoundSomeNew = aux.UserText.GetLocalizedString("{0} clashes found, {1} are new."),
                grouping = aux.UserText.GetLocalizedString("grouping"),
                closingUpdatingIssues = aux.UserText.GetLocalizedString("closing/updating existing clash issues."),
                runningAdvancedAutomation = aux.UserText.GetLocalizedString("running advanced automation."),
                closingUpdatingIssuesScreenshots = aux.UserText.GetLocalizedString("closing/updating existing clash issues. {0} screenshots updated."),
                creatingNewIssues = aux.UserText.GetLocalizedString("creating new issues: {0} out of {1}."),
                processing = aux.UserText.GetLocalizedString("processing"),
            };

            return strings;
        }
    }
}
