/*
 * Pairs a TeamUser with its rights level and an edit flag, and turns the user's numeric status and
 * suspension reason into colored rich-text labels and a localized tooltip. Status codes 0 and 1
 * count as active, 3 to 5 as suspended, 6 as invited and 7 as awaiting approval. Any other code
 * gives an empty status and an empty tooltip, and the name and email are shown grey. Every value
 * is computed from the live user each time it is read, so it follows changes to that user.
 */
using aux;
using ClashDetection;
using project.settings;
using static ralveto.Project;

public class TeamUserWrapper
{
    /// <summary>
    /// Six-digit hex colors passed to CDStateHelper.FormatByColor.
    /// </summary>
    private const string colorOfActiveName = "FFFFFF";
    private const string colorOfActiveEmail = "DEDEDE";
    private const string colorOfInactiveItem = "8C8C8C";

    private const string colorOfActiveStatus = "DEDEDE";
    private const string colorOfPendingStatus = "FF8C19";
    private const string colorOfSuspendedStatus = "CC2929";
    private const string colorOfPendingApprovalStatus = "FF8C19";

    public TeamUser user;
    public IRightLevelDescriptor rights;
    /// <summary>
    /// Starts as true. ShareUserView uses it to decide whether the rights dropdown can be changed.
    /// </summary>
    public bool canEditRights = true;

    private int _status => user.Status;
    private int _suspendReason => user.SuspendedReason;

    public string Status => getColoredStatus(_status);

    public string StatusTooltip => getStatusTooltip(_status, _suspendReason);

    public string EMail => user.EMail;

    public string FullName => user.FullName;

    public string ColoredEmail => getColoredEmail(EMail, _status);
    public string ColoredFullName => getColoredName(FullName, _status);

    private static string getColoredName(string value, int status)
    {
        // Empty or null values are returned unchanged, so no color markup is wrapped around
        // nothing and the view can still hide the empty label.
        if (string.IsNullOrEmpty(value))
            return value;

        // Only codes 0 and 1 get the active white. Every other code, for example 6, falls to grey
        // 8C8C8C.
        switch (status)
        {
            // active
            case 0:
            case 1:
                return CDStateHelper.FormatByColor(value, colorOfActiveName);
            // pending. suspended, inactive
            default:
                return CDStateHelper.FormatByColor(value, colorOfInactiveItem);
        }
    }

    private static string getColoredEmail(string value, int status)
    {
        if (string.IsNullOrEmpty(value))
            return value;

        // Same rule as the name, but active emails use the slightly dimmer DEDEDE.
        switch (status)
        {
            // active
            case 0:
            case 1:
                return CDStateHelper.FormatByColor(value, colorOfActiveEmail);
            // pending. suspended, inactive
            default:
                return CDStateHelper.FormatByColor(value, colorOfInactiveItem);
        }
    }

    private static string getColoredStatus(int status)
    {
        // For example, status 4 gives the Suspended label in red, and status 2 gives an empty
        // string with no markup.
        switch (status)
        {
            // active
            case 0:
            case 1:
                return CDStateHelper.FormatByColor(UserText.Active, colorOfActiveStatus);
            // invited
            case 6:
                return CDStateHelper.FormatByColor(UserText.Pending, colorOfPendingStatus);
            // waiting for approval
            case 7:
                // Awaiting approval shares the orange used for invited users.
                return CDStateHelper.FormatByColor(UserText.PendingApproval, colorOfPendingStatus);
            // suspended
            case 3:
            case 4:
            case 5:
                return CDStateHelper.FormatByColor(UserText.Suspended, colorOfSuspendedStatus);
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Only invited, awaiting-approval and suspended users get a tooltip. All other codes return an
    /// empty string.
    /// </summary>
    private static string getStatusTooltip(int status, int suspendReason)
    {
        // Codes that are compared against the user's SuspendedReason.
        const int reasonExpired = 3;
        const int reasonNoDomainName = 4;
        const int reasonNoAuthMethod = 5;
        const int reasonProjectExpired = 1;
        const int reasonAnotherExceeded = 2;

        switch (status)
        {
            // invited
            case 6:
                return UserText.GetLocalizedString(
                    "This user will be able to access the project as long as they complete the registration of their Evvirel account.");
            // waiting for approval
            case 7:
                return UserText.GetLocalizedString(
                    "This user will be able to access the project as long as they get approved by a license administrator.");
            // suspended
            case 3:
            case 4:
            case 5:
                var isGuest = suspendReason == reasonExpired;
                // This check is evaluated for every suspended user, but it only changes the
                // wording of the guest explanation.
                var isEvvirelPlusEnabled = ClashTestsRightsHelper.IsEvvirelPlusEnabledOrLocalProject();
                var isNoDomainName = suspendReason == reasonNoDomainName;
                var isNoAuthMethod = suspendReason == reasonNoAuthMethod;
                var isprojectExpired = suspendReason == reasonProjectExpired;
                var isanotherExceeded = suspendReason == reasonAnotherExceeded;

                // The reason is a single number, so at most one branch matches. A reason outside 1
                // to 5, such as 0, reaches the unknown-reason text.
                if (isGuest)
                {
                    if (!isEvvirelPlusEnabled)
                    {
                        return UserText.GetLocalizedString(
                            "This user is suspended because they are not eligible for the \"Guest\" license role. To be eligible for this role, they must be a full member of another license that is issued in this region and allows cross-license collaboration for them. License administrators can recover the user by changing their license role to \"Collaborator.\"");
                    }
                    else
                    {
                        return UserText.GetLocalizedString(
                            "This user is suspended because they are not eligible for the \"Guest\" license role. To be eligible for this role, they must be a full member of another Evvirel+ license that is issued in this region and allows cross-license collaboration for them. License administrators can recover the user by changing their license role to \"Collaborator.\"");
                    }
                }
                else if (isNoDomainName)
                {
                    return UserText.GetLocalizedString(
                    "This user is suspended because they have not been set a domain username.");
                }
                else if (isNoAuthMethod)
                {
                    return UserText.GetLocalizedString(
                    "This user is suspended because they have not been set an active authentication method.");
                }
                else if (isprojectExpired)
                {
                    return UserText.GetLocalizedString(
                    "The project license has expired. All project members are suspended. Please contact license super administrator.");

                }
                else if (isanotherExceeded)
                {
                    return UserText.GetLocalizedString(
                    "The project license exceeds the user or project limit. All license members are suspended. License administrators can recover the license by deactivating excessive users or archiving excessive projects.");
                }
                else
                {
                    return UserText.GetLocalizedString("The reason of suspension is unknown.");
                }
            default:
                return string.Empty;
        }
    }
}
