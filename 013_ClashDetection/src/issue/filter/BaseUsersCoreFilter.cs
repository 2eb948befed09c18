/*
 * Backs filters that pick issues by user. The chosen ids are user emails plus two special keys:
 * one for the local user and one for "Not Set". ConvertIds accepts an email when the
 * missing-assignee tracker or the account controller knows it. On a refresh it turns the chosen
 * ids into selectedMails, and the current-user key becomes the local user's email at that moment.
 * GetDatas lists the choosable entries and marks the chosen ones. Subclasses match markers against
 * selectedMails.
 */
using System.Collections.Generic;
using aux;
using issue.filter;
using services;
using static ralveto.Project;

namespace issue.filter;

public abstract class BaseUsersCoreFilter : BaseCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<LocalizableData>
{
    /// <summary>
    /// Id of the "Not Set" entry; ConvertIds accepts it only when hasNotSetUserOption is on, and
    /// ReporterCoreFilter compares against it.
    /// </summary>
    protected const string notSetUserId = "1f6765f6-1f1c-48b7-9fcd-f54aedbbec0d";
    private const string currentUserString = "Current User";
    private const string notSetUserString = "Not Set";
    
    private MissingAssigneeTracker missingAssigneeTracker;
    private bool hasNotSetUserOption;
    /// <summary>
    /// The chosen key stands for whoever is the local user at conversion time, not for a fixed
    /// email.
    /// </summary>
    private const string currentUserKey = "_Current_User_Key_";
    
    /// <summary>
    /// Emails subclasses match against; ConvertIds clears and refills it only when it runs with the
    /// fill flag.
    /// </summary>
    protected HashSet<string> selectedMails = new HashSet<string>();
    
    public BaseUsersCoreFilter(bool hasNotSetUserOption)
    {
        this.missingAssigneeTracker = LSingleton<MissingAssigneeTracker>.Instance;
        this.hasNotSetUserOption = hasNotSetUserOption;
    }

    /// <summary>
    /// Yields the current-user entry, then every known user keyed by email, then every email the
    /// missing-assignee tracker holds, then "Not Set" if enabled. isSelected is read from the found
    /// ids, so the current-user entry is ticked by its key, not by an email.
    /// </summary>
    public IEnumerable<ListFilterData<LocalizableData>> GetDatas()
    {
        List<TeamUser> allUsers = Singleton<AccountController>.Instance.Users;
        HashSet<string> selectedIds = GetFoundIds();
        
        {
            // The order strings use different prefixes, so each group keeps its own sort key; the
            // consumer decides the final order.
            yield return new ListFilterData<LocalizableData>() { id = currentUserKey, orderString = "___",
                isSelected = selectedIds.Contains(currentUserKey), 
                specificData = new LocalizableData() { caption = currentUserString, shouldLocalize = true }
            };
            
            foreach (var user in allUsers)
            {
                ListFilterData<LocalizableData> data = new ListFilterData<LocalizableData>()
                {
                    id = user.EMail, orderString = ("__" + user.FullName), isSelected = selectedIds.Contains(user.EMail),
                    specificData = new LocalizableData() { caption = user.FullName, shouldLocalize = false }
                };
                
                yield return data;
            }
            
            foreach (string email in missingAssigneeTracker.Emails)
            {
                yield return new ListFilterData<LocalizableData>() { id = email, isSelected = selectedIds.Contains(email), orderString = ("_" + email),
                    specificData = new LocalizableData() { caption = email, shouldLocalize = false }
                };
            }

            if (hasNotSetUserOption)
            {
                yield return new ListFilterData<LocalizableData>() { id = notSetUserId, orderString = "X", 
                    isSelected = selectedIds.Contains(notSetUserId), 
                    specificData = new LocalizableData() { caption = notSetUserString, shouldLocalize = true }
                };
            }
        }
    }

    /// <summary>
    /// Example: ids {currentUserKey, "a@x"} with local user "me@x" and "a@x" known give existings
    /// with both ids and selectedMails {"me@x","a@x"}. An unknown "b@x" goes to missings and adds
    /// no email.
    /// </summary>
    protected override void ConvertIds(HashSet<string> ids, bool fillSelectedDataFromIds, out HashSet<string> existings , out HashSet<string> missings)
    {
        existings = new HashSet<string>();
        missings = new HashSet<string>();
        
        if (fillSelectedDataFromIds)
        {
            selectedMails.Clear();
        }
        
        foreach (string id in ids)
        {
            bool found = false;
            if (id == currentUserKey)
            {
                existings.Add(id);
                found = true;
                if (fillSelectedDataFromIds)
                {
                    // With no local user the key still counts as existing but adds no email; for
                    // ReporterCoreFilter, a selection holding only this key leaves selectedMails
                    // empty, so every marker passes.
                    TeamUser user = Singleton<AccountController>.Instance.LocalUser;
                    if (user != null)
                    {
                        selectedMails.Add(user.EMail);
                    }    
                }
            }
            else if(hasNotSetUserOption && id == notSetUserId)
            {
                existings.Add(id);
                found = true;
                if (fillSelectedDataFromIds)
                {
                    selectedMails.Add(id);
                }
            }
            else
            {
                if (CheckUserExists(id))
                {
                    existings.Add(id);
                    if (fillSelectedDataFromIds)
                    {
                        selectedMails.Add(id);
                    }
                    found = true;
                }
            }
            
            if (!found)
            {
                missings.Add(id);
            }
        }
    }
    
    /// <summary>
    /// Checks the missing-assignee tracker first, then asks the account controller.
    /// </summary>
    private bool CheckUserExists(string id)
    {
        bool exists = missingAssigneeTracker.Emails.Contains(id);
        if (!exists)
        {
            TeamUser foundUser = Singleton<AccountController>.Instance.FindUser(id);
            if (foundUser != null)
            {
                exists = true;
            }
        }

        return exists;
    }

    public abstract override bool MatchFilter(vim.Marker marker);
}
