/*
 * Holds the header data of one cloud project as public fields that other code fills in. It also
 * keeps preview links, an expiry time and the user token captured when the instance is built. The
 * two static GetAccessLevel methods fetch a header through ClouderProject.GetHeader and read the
 * access level from it. The second one also reads the suspended and archived flags. Both fall back
 * to ProjectAccess.NONE when the fetch does not return Result.OK.
 */
using System;
using System.Collections.Generic;
using ralveto;
using vim;

namespace amazon.lib
{
  public class ClouderProjectInfo
  {
    public string creator;
    public string bucketName;
    public string uuid;
    public string Name;
    public string abbreviate;
    public ProjectAccess accessLevel;
    /// <summary>
    /// Starts as an empty revision whose number is -1, so it is never null by default.
    /// </summary>
    public ProjectRevision revision = new ProjectRevision();
    public int viewpoint = -1;
    public string localStorage;
    public const int lifeTimeMinutes = 120;
    public int license_id;
    public int memberLicenseId = -1;
    public UserInfo.UserRole license_role;
    public bool RegularIssuesCreationDisabled;
    public string ownerFullName;
    public List<ProjectRevision> revisions;
    public bool suspended;
    public bool archived;
    public vim.SPermissions Permisions;
    public List<string> markerTags;
    public ProjectExternalLinks ExternalLinks;

    public ClouderProjectInfo(string preview, string smallPreview)
    {
      this.PreviewLink = preview;
      this.SmallPreviewLink = smallPreview;
      // Expires 120 minutes after construction, the same span as lifeTimeMinutes, measured in
      // local time from DateTime.Now.
      this.Expired = DateTime.Now.AddMinutes(120.0);
      // Snapshot of the current user's token at construction: null if no one is logged in, and a
      // later login or logout does not change it.
      this.UserToken = !UserInfo.IsLogin ? (string) null : UserInfo.CurrentUser.Token;
    }

    public string PreviewLink { get; private set; }

    public string SmallPreviewLink { get; private set; }

    public DateTime Expired { get; private set; }

    public string UserToken { get; private set; }

    public static ProjectAccess GetAccessLevel(ralveto.ProjectReference reference)
    {
      ClouderProjectInfo cpinfo;
      return ClouderProject.GetHeader(reference, out cpinfo).res == Result.OK ? cpinfo.accessLevel : ProjectAccess.NONE;
    }

    public static ProjectAccess GetAccessLevel(
      ralveto.ProjectReference reference,
      out bool suspended,
      out bool archived)
    {
      // Both flags stay false whenever the header fetch fails.
      suspended = false;
      archived = false;
      ClouderProjectInfo cpinfo;
      if (ClouderProject.GetHeader(reference, out cpinfo).res != Result.OK)
        return ProjectAccess.NONE;
      suspended = cpinfo.suspended;
      archived = cpinfo.archived;
      return cpinfo.accessLevel;
    }
  }
}
