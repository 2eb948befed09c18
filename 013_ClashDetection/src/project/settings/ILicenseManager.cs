/*
 * Declares right-level and license management. It exposes right descriptors mapped by int, the
 * assignable subset, and team users both as a list and keyed by string. It also has asynchronous
 * get, create and remove operations for right levels.
 */
using System.Collections.Generic;
using UnityEngine;
using ralveto;
using static ralveto.Project;
using @async;
using System.Collections;
using ui;

namespace project.settings
{
  public interface ILicenseManager : IChangeable
  {
    IDictionary<int, IRightLevelDescriptor> RightDescriptorsMap { get; }
    List<IRightLevelDescriptor> AssignableRights { get; }
    List<TeamUser> Users { get; }
    Dictionary<string, TeamUser> UsersMap { get; }

    IAsyncProcess   GetRightLevel     ( IRightLevelDescriptor header );
    IAsyncProcess   CreateRightLevel  ( IRightLevel         level  );
    /// <summary>
    /// Removing a level takes a second descriptor, the replacement level, alongside the one being
    /// removed.
    /// </summary>
    IAsyncProcess   RemoveRightLevel  ( IRightLevelDescriptor header, IRightLevelDescriptor replacementLevel );
  }
}
