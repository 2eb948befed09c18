/*
 * Filters clash results by who approved them, as recorded in ApprovedByEmail. The approver is
 * checked against a list of users built from the account's users, tracked missing assignees and
 * extra emails supplied by the caller. RefreshAllUsers rebuilds that list with two fixed entries:
 * one for the current user and one for results with no approver. The selection holds the ids of
 * the chosen entries, and ProcessFilter marks groups or single clashes by Scope using
 * CheckClashMatchSelection. The constructor takes the AccountController and MissingAssigneeTracker
 * singletons and builds the list at once.
 */
using System.Collections.Generic;
using System.Linq;
using ClashDetection.ResultsPanel;
using services;

namespace ClashDetection.ResultsPanel
{
    public class IgnoredByCoreFilter : IListCoreFilter<UserCoreFilterData>, IScopedCoreFilter, ISimpleCoreFilter
    {
        //--- Protected Methods and Variables -----------------------------------------------------

        private const string currentUserCaption = "Current User";


        private const string notSetUserCaption = "Not Set";


        private const ClashResultFilterScope defaultScope = ClashResultFilterScope.Subclashes;


        private AccountController accountController;


        private MissingAssigneeTracker missingAssigneeTracker;


        /// <summary>
        /// Rebuilt by every RefreshAllUsers call in this sequence: current user, account users,
        /// tracker emails, leftover caller emails, then Not Set.
        /// </summary>
        private List<UserCoreFilterData> allUsers = new List<UserCoreFilterData>();

        //used for users who are missing from account users

        private HashSet<string> ignoredByEmails = new HashSet<string>();


        /// <summary>
        /// Holds ids rather than entries, so a selection survives RefreshAllUsers. Ids whose entry
        /// is gone still take part in matching but are not returned by GetSelectedDatas.
        /// </summary>
        private HashSet<string> selectedIds = new HashSet<string>();


        public ClashResultFilterScope Scope { get; private set; } = defaultScope;


        public IgnoredByCoreFilter()
        {
            accountController = aux.Singleton<AccountController>.Instance;
            missingAssigneeTracker = aux.LSingleton<MissingAssigneeTracker>.Instance;

            RefreshAllUsers();
        }


        public bool IsDefaultState => !selectedIds.Any();


        public IEnumerable<UserCoreFilterData> GetAllDatas() => allUsers;


        public IEnumerable<UserCoreFilterData> GetSelectedDatas() => allUsers.Where(x => selectedIds.Contains(x.id));


        public void SetScope(ClashResultFilterScope scope) => Scope = scope;


        public void SetSelection(IEnumerable<UserCoreFilterData> items, bool state)
        {
            foreach (var item in items)
            {
                if (state)
                {
                    selectedIds.Add(item.id);
                }
                else
                {
                    selectedIds.Remove(item.id);
                }
            }
        }


        public void ProcessFilter(IClashData clashData)
        {
            if (clashData is IClashGroupData clashGroupData)
            {
                if (Scope == ClashResultFilterScope.Groups)
                {
                    var isNeedFilterOut = CheckIsNeedFilterOut(clashGroupData);

                    if (isNeedFilterOut)
                    {
                        clashGroupData.SetIsFiltered(true);   
                    }
                }
                else if (Scope == ClashResultFilterScope.Subclashes)
                {
                    //filter sub clashes first
                    var singleClasses = clashData.Children.ConvertAll(x => x as ClashDetectionDataWrapper);

                    bool hasNonFilteredData = false;
                    foreach (var singleClass in singleClasses)
                    {
                        var isNeedFilterOut = CheckIsNeedFilterOut(singleClass);

                        if (isNeedFilterOut)
                        {
                            singleClass.SetIsFiltered(true);
                        }
                        else
                        {
                            hasNonFilteredData = true;
                        }
                    }

                    // Also holds when the group has no children, so an empty group is marked
                    // filtered.
                    if (hasNonFilteredData == false)
                    {
                        clashGroupData.SetIsFiltered(true);
                    }
                }
            }
            else
            {
                // Results that are neither groups nor ClashDetectionDataWrapper are left unmarked,
                // without logging.
                var singleClash = clashData as ClashDetectionDataWrapper;

                if ((singleClash != null) && CheckIsNeedFilterOut(singleClash))
                {
                    singleClash.SetIsFiltered(true);   
                }
            }
        }


        /// <summary>
        /// A group that is not approved is always filtered. An approved group survives when at
        /// least one child's approver matches the selection, so one with no children is filtered.
        /// </summary>
        private bool CheckIsNeedFilterOut(IClashGroupData groupData)
        {
            if (groupData.IsApproved == false)
            {
                return true;
            }

            var singleClashes = groupData.Children.ConvertAll(x => x as ClashDetectionDataWrapper);

            var hasNonFilteredClash = singleClashes.Any(CheckClashMatchSelection);

            return hasNonFilteredClash == false;
        }

        private bool CheckIsNeedFilterOut(ClashDetectionDataWrapper clashDetectionData)
        {
            var matchesSelection = CheckClashMatchSelection(clashDetectionData);

            return !matchesSelection;
        }


        //find out if the ignored by is selected, or if ignored by is empty, and empty option is selected
        private bool CheckClashMatchSelection(ClashDetectionDataWrapper clashDetectionData)
        {
            var approvedByUserId = clashDetectionData.ClashData.ApprovedByEmail;
            return CheckClashMatchSelection(approvedByUserId);
        }


        //find out if the ignored by is selected, or if ignored by is empty, and empty option is selected
        private bool CheckClashMatchSelection(string approvedByUserId)
        {
            // There are three ways to match: the email is selected directly; it is null or empty
            // and the Not Set entry is selected; or AccountController.IsSelf accepts it and the
            // Current User entry is selected.
            var isInSelection = selectedIds.Contains(approvedByUserId);

            //if ignored by is empty
            var notSetSelected = string.IsNullOrEmpty(approvedByUserId) && selectedIds.Contains("_NotSet_User_Key_");

            //if ignored by current user
            var currentUserSelected = services.AccountController.IsSelf(approvedByUserId) && selectedIds.Contains("_Current_User_Key_");

            return isInSelection || notSetSelected || currentUserSelected;
        }


        public void RefreshAllUsers(HashSet<string> ignoredByEmails)
        {
            // Keeps a reference to the caller's set, not a copy. The set must not be null, because
            // RefreshAllUsers copies it into a new HashSet.
            this.ignoredByEmails = ignoredByEmails;
            RefreshAllUsers();
        }


        public void RefreshAllUsers()
        {
            allUsers.Clear();

            var currentUser = GetUserData("_Current_User_Key_", currentUserCaption, "___", true);
            allUsers.Add(currentUser);

            // Starts as every caller-supplied email. Each one found among account users or tracker
            // emails is removed, so only the unknown ones are added after the loops.
            var missingEmails = new HashSet<string>(ignoredByEmails);

            //add all account users
            foreach (var vimTeamUser in accountController.Users)
            {
                var decider = GetUserData(vimTeamUser.EMail, vimTeamUser.FullName, "__", false);
                allUsers.Add(decider);

                //keep track of those we could find
                missingEmails.Remove(vimTeamUser.EMail);
            }

            //add all missing users from tracker
            foreach (var missingEmail in missingAssigneeTracker.Emails)
            {
                var decider = GetUserData(missingEmail, missingEmail, "_", false);
                allUsers.Add(decider);

                //keep track of those we could find
                missingEmails.Remove(missingEmail);
            }

            //add all missing from decider
            foreach (var missingEmail in missingEmails)
            {
                var decider = GetUserData(missingEmail, missingEmail, "_", false);
                allUsers.Add(decider);
            }

            var notSet = GetUserData("_NotSet_User_Key_", notSetUserCaption, "X", true);
            allUsers.Add(notSet);
        }


        private UserCoreFilterData GetUserData(string id, string caption, string orderPrefix, bool localizable)
        {
            // The order text is prefix plus caption; e.g. prefix ___ and caption Current User give
            // ___Current User. Each kind of entry uses its own prefix.
            var order = $"{orderPrefix}{caption}";

            return new UserCoreFilterData
            {
                id = id,
                caption = caption,
                order = order,
                localizable = localizable,
            };
        }


        public bool ClearSelection()
        {
            var hasChanged = selectedIds.Any();
            selectedIds.Clear();
            return hasChanged;
        }


        public bool Reset()
        {
            // The | operator is used so that ClearSelection always runs, even when the scope check
            // already yields true.
            var hasChanged = ClearSelection()
                             | (Scope != defaultScope);

            Scope = defaultScope;
            return hasChanged;
        }
    }
}
