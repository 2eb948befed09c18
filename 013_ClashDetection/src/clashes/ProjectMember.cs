/*
 * Wraps a team user together with the clash tests they take part in, and derives a clash-test role
 * from project ownership, license permissions and per-test permissions. Name, Email and
 * Permissions read through to the user and to ProjectTeamManager's team rights map, returning null
 * when either is missing. ClashTestRole prefers a locally requested role over the derived one
 * until Reset clears the request. The derived role is recomputed on every read in two static
 * steps: FindOutAggregatedPermissions collapses per-test permissions into one value, and
 * FindOutClashTestRole maps that value to a role after the owner and license checks.
 */
using static amazon.lib.RevisionControl;
using aux;
using JetBrains.Annotations;
using project.settings;
using Evvirel.Clashes;
using System.Collections.Generic;
using static ralveto.Project;
using TypeHelper = aux.TypeHelper;

namespace clashes
{
    public sealed class ProjectMember
    {
        public enum ClashTestRoleEnum
        {
            ProjectAdministrator = 0,
            AllTestsAdministrator = 1,
            CurrentTestAdministrator = 2,
            TestResultEditor = 3,
            NoRights = 4
        }

        private readonly TeamUser teamMember;
        /// <summary>
        /// Annotated as not null, yet FindOutAggregatedPermissions treats a null list as empty.
        /// </summary>
        [NotNull] public readonly IReadOnlyList<SClashesTestEditor> takingPartInClashTests;

        private readonly int totalNumberOfClashTests;

        public ProjectMember(TeamUser teamMember, IReadOnlyList<SClashesTestEditor> takingPartInClashTests, int totalNumberOfClashTests)
        {
            this.teamMember = teamMember;
            this.takingPartInClashTests = takingPartInClashTests;
            this.totalNumberOfClashTests = totalNumberOfClashTests;
        }

        public string Name => teamMember == null ? null : TypeHelper.FullNameOrEmail(teamMember);
        public string Email => teamMember?.EMail;
        /// <summary>
        /// A requested role overrides the derived one until Reset, so the presenter shows pending
        /// changes before they are applied.
        /// </summary>
        public ClashTestRoleEnum? ClashTestRole => requestedRole ?? RawClashTestRole;
        public EdAccessRole.Permissions Permissions
        {
            get
            {
                var teamRightsMap = ProjectTeamManager.Instance.TeamRightsMap;
                // Null when the rights map isn't loaded yet, the user is missing, or the user's
                // access role id isn't in the map.
                if (teamRightsMap == null || teamMember == null || !teamRightsMap.TryGetValue(teamMember.AccessRoleId, out var role))
                    return null;
                return role.permissions;
            }
        }
        private ClashTestRoleEnum? RawClashTestRole => FindOutClashTestRole(teamMember, Permissions, FindOutAggregatedPermissions(takingPartInClashTests, totalNumberOfClashTests));

        public ClashTestRoleEnum? requestedRole = null;
        public void Reset()
        {
            requestedRole = null;
        }

        /// <summary>
        /// Returns one permission value shared by every listed test, or null when it can't be
        /// decided. Examples: an empty or null list gives 2; three entries out of five tests gives
        /// null because not all tests were read; three entries all with permission 1 give 1;
        /// entries with 0 and 1 give null.
        /// </summary>
        public static int? FindOutAggregatedPermissions([CanBeNull] IReadOnlyList<SClashesTestEditor> takingPartInClashTests, int totalNumberOfClashTests)
        {
            int clashTestsInProgressCountSoFar = takingPartInClashTests?.Count ?? 0;
            var isNoClashTestsInDevelopment = clashTestsInProgressCountSoFar == 0;
            if (isNoClashTestsInDevelopment)
                return 2;

            var didReadAllClashTestsYet = clashTestsInProgressCountSoFar == totalNumberOfClashTests;
            if (!didReadAllClashTestsYet)
                return null;

            // Safe to index here: the count is at least one and matches the total.
            var editor0 = takingPartInClashTests[0];
            var iterator = 1;
            while (iterator < takingPartInClashTests.Count)
            {
                var editor = takingPartInClashTests[iterator];
                if (editor.Permission != editor0.Permission)
                    return null;
                iterator++;
            }

            var aggregatedPermissions = takingPartInClashTests[0].Permission;
            return aggregatedPermissions;
        }

        /// <summary>
        /// The checks run in priority order: owner or manage_project_rights wins over
        /// clash_test_admin, which wins over the per-test value. A null aggregate yields a null
        /// (undetermined) role. Any other value, including the 2 returned for an empty list, yields
        /// NoRights.
        /// </summary>
        public static ClashTestRoleEnum? FindOutClashTestRole(TeamUser member, EdAccessRole.Permissions licensePermissions, int? aggregatedClashTestPermissions)
        {
            var isProHecOwner = member == ProjectTeamManager.Instance.Owner;
            var manageProjectRights = licensePermissions?.manage_project_rights == true;
            var isProjectAdministrator = isProHecOwner || manageProjectRights;
            if (isProjectAdministrator)
                return ClashTestRoleEnum.ProjectAdministrator;

            var isClashTestAdministrator = licensePermissions?.clash_test_admin == true;
            if (isClashTestAdministrator)
                return ClashTestRoleEnum.AllTestsAdministrator;

            switch (aggregatedClashTestPermissions)
            {
                case 0:
                    return ClashTestRoleEnum.CurrentTestAdministrator;

                case 1:
                    return ClashTestRoleEnum.TestResultEditor;

                case null:
                    return null;

                default:
                    return ClashTestRoleEnum.NoRights;
            }
        }
    }
}
