/*
 * Declares project team management. It exposes the owner, the team as a list and keyed by string,
 * the license manager, and change callbacks. It also has asynchronous invite, removal,
 * right-change and owner-change operations. It is IDisposable.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ralveto;
using static ralveto.Project;
using @async;

namespace project.settings
{
  public interface IProjectTeamManager : IChangeable, IDisposable
  {
    ILicenseManager           LicenseManager { get; }
    TeamUser                  Owner          { get; }
    List<TeamUser>            Team           { get; }
    Dictionary<string, TeamUser> TeamMap     { get; }
    /// <summary>
    /// These two are settable delegate properties, not events, so assigning one replaces any
    /// earlier handler instead of adding to it.
    /// </summary>
    Action<TeamUser>          OnTeamUserChanged { get; set; }
    Action                    OnTeamChanged     { get; set; }

    IAsyncProcess   Invite        ( IList<string> invitees, IRightLevelDescriptor  level  );
    IAsyncProcess   RemoveInvitee ( TeamUser invitee );
    IAsyncProcess   Change        ( TeamUser user, IRightLevelDescriptor  level  );
    /// <summary>
    /// Changing the owner takes a right level as well as the user, just as Change does.
    /// </summary>
    IAsyncProcess   ChangeOwner   ( TeamUser user, IRightLevelDescriptor  level  );
  }
}
