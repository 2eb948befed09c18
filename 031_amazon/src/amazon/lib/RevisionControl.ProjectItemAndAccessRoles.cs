/*
 * Builds and refreshes the shared projects list from two sources: project folders on disk and the
 * paged cloud listing. It also defines the role, permission, invite, report and project-creation
 * data types. ProjectItem gets a local-cache view from an opened Project or a cloud view from a
 * ProjectInfo, and either side can later be cleared. Work_GetProjectsList is a state machine that
 * vim.WorkersQueue steps through update(). It marks every existing list entry with itself,
 * refreshes licenses if a user is logged in, scans folders in time-limited slices, then pages
 * through the cloud, clearing the mark on each entry it finds. When it ends, entries no scan found
 * are deleted and entries missing from the cloud are flagged. Role permissions travel as JSON
 * objects of 1/0 flags read and written through LitJson.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using vim;
using ralveto;
using ralveto.db;
using LitJson;
using System.Text;
using amazon.lib.WebStorage;

namespace amazon.lib
{
  public static partial class RevisionControl
  {
    public partial class ProjectItem
    {
      /// <summary>
      /// Copies each cloud, cache, title and preview member from other. The stamp and cloud_stamp
      /// marks that Work_GetProjectsList sets on list entries are not among the copied members.
      /// </summary>
      public ProjectItem(ProjectItem other)
      {
        Reference = other.Reference;
        CloudUUID = other.CloudUUID;
        CloudVersion = other.CloudVersion;
        CloudRevizion = other.CloudRevizion;
        CloudCreated = other.CloudCreated;
        CloudModified = other.CloudModified;
        CloudAccess = other.CloudAccess;
        CloudLicenseId = other.CloudLicenseId;
        CloudLicenseRole = other.CloudLicenseRole;
        CloudOwnerFullName = other.CloudOwnerFullName;
        CloudArchived = other.CloudArchived;
        CloudSuspended = other.CloudSuspended;
        CloudUpdated = other.CloudUpdated;
        CloudEnableDelete = other.CloudEnableDelete;
        CloudEnableArchive = other.CloudEnableArchive;
        CloudEnableShare = other.CloudEnableShare;
        CacheVersion = other.CacheVersion;
        CacheRevizion = other.CacheRevizion;
        CacheCreated = other.CacheCreated;
        CacheModified = other.CacheModified;
        CacheLastLoadFull = other.CacheLastLoadFull;
        CacheLastUpdateDB = other.CacheLastUpdateDB;
        CacheLicenseId = other.CacheLicenseId;
        CacheOwnerFullName = other.CacheOwnerFullName;
        Parameters = other.Parameters;
        Title = other.Title;
        cloud_title = other.cloud_title;
        cache_title = other.cache_title;
        cache_title_changed = other.cache_title_changed;
        SmallPreviewLink = other.SmallPreviewLink;
        cloud_trumb = other.cloud_trumb;
        cache_trumb = other.cache_trumb;
        cache_trumb_changed = other.cache_trumb_changed;
      }

      /// <summary>
      /// Builds the local-cache side of an item from an opened project and its folder; the cloud
      /// fields keep their defaults.
      /// </summary>
      protected internal ProjectItem(DirectoryInfo dir, Project project)
      {
        Reference = project.GetProjectReference();
       
        cache_title = project.Title; //Name
        Title = cache_title;

        // A cleared project gives an item with only its reference and title; versions, dates,
        // licence, parameters and preview stay at their defaults.
        if (project.IsCleared)
          return;

        cache_title_changed = project.ParamAsBool(ProjectParamType.title_changed);

        CacheVersion = project.Params.version;
        CacheRevizion = project.Params.revision;

        CacheCreated = dir.CreationTime;
        CacheModified = dir.LastWriteTime;
        // Any exception here is swallowed, so CacheModified then keeps the folder's own write
        // time.
        try
        {
          // For a ProjectPath of C:\p\Foo.vimproj this gives C:\p\Foo\.db5, and its write time
          // replaces the folder's write time as CacheModified.
          var dir_db_path = Path.Combine(Path.Combine(Path.GetDirectoryName(project.ProjectPath), Path.GetFileNameWithoutExtension(project.ProjectPath)), ".db5");
          System.IO.FileInfo dir_db = new System.IO.FileInfo(dir_db_path);
          CacheModified = dir_db.LastWriteTime;
        }
        catch
        {
        }

        CacheLastLoadFull = project.LastDateLoadFullCache;
        CacheLastUpdateDB = project.LastDateUpdateDB;

        CacheLicenseId = project.Params.license_id;
        CacheOwnerFullName = project.Params.ownerFullName;

        Parameters = project.Params;

        // Preview choice: a local preview file is used first.
        Project.Trumb trumb = project.Prj4_GetTrumb(); 
        if (trumb != null && trumb.IsLocalExist(Project.ContentSubtype.Preview, null))
        {
          cache_trumb = trumb.FullLocalPath(Project.ContentSubtype.Preview, null);
          // Marks the local preview as current only when it was made for the project's current
          // revision.
          cache_trumb_changed = trumb.revision_id == project.currentProjectRev.id;
        }
        var small_url = project.ParamAsString(ProjectParamType.thumb_url);
        // A stored thumbnail URL replaces the local path unless that local preview is current.
        // With neither, SmallPreviewLink ends up null.
        if (!string.IsNullOrEmpty(small_url) && !cache_trumb_changed)
          cache_trumb = small_url;

        SmallPreviewLink = cache_trumb;
      }

      /// <summary>
      /// Builds the cloud side of an item from one listing entry; its reference has a bucket and
      /// local storage but no file path.
      /// </summary>
      protected internal ProjectItem(amazon.lib.WebStorage.ProjectInfo projectInfo)
      {
        Reference = new ProjectReference(projectInfo.bucketName, null, projectInfo.localStorage);

        CloudCreated = projectInfo.created;
        CloudModified = projectInfo.date;
        CloudUUID = projectInfo.uuid;
        CloudVersion = projectInfo.version;
        // The numeric cloud revision is kept as a string, so CloudRevizion compares as text with
        // the cache revision.
        CloudRevizion = projectInfo.revision.ToString();
        CloudAccess = (ProjectAccess)projectInfo.access;
        CloudLicenseId = projectInfo.licenseId;
        CloudLicenseRole = (UserInfo.UserRole)projectInfo.licenseRole;
        CloudOwnerFullName = projectInfo.author;
        CloudArchived = projectInfo.archived;
        CloudSuspended = projectInfo.suspended;
        CloudEnableDelete = projectInfo.enableDelete;
        CloudEnableArchive = projectInfo.enableArchive;
        CloudEnableShare = projectInfo.enableShare;

        cloud_title = projectInfo.name; //Title
        Title = cloud_title;

        cloud_trumb = projectInfo.smallPreviewLink;
        SmallPreviewLink = cloud_trumb;
      }

      /// <summary>
      /// Drops everything learned from the cloud, including the preview link, and keeps only the
      /// local file path in the reference. Title and the cache fields are left as they are.
      /// </summary>
      protected internal void unsubscribe()
      {
        CloudUUID = null;
        CloudVersion = null;
        CloudRevizion = null;
        CloudCreated = DateTime.MinValue;
        CloudModified = DateTime.MinValue;

        SmallPreviewLink = null;

        CloudAccess = ProjectAccess.NONE;
        CloudLicenseId = 0;
        CloudOwnerFullName = null;

        CloudLicenseRole = UserInfo.UserRole.NONE;

        CloudArchived = false;
        CloudSuspended = false;

        Reference = new ProjectReference(null, Reference.FilePath, null);

        CloudEnableDelete = false;
        CloudEnableArchive = false;
        CloudEnableShare = false;
      }

      /// <summary>
      /// Clears the local-cache fields. With clearPath the reference keeps its bucket and local
      /// storage but loses its file path; a null reference becomes one with all parts null.
      /// </summary>
      protected internal void clearCache(bool clearPath)
      {
        CacheVersion = null;
        CacheRevizion = null;
        CacheCreated = DateTime.MinValue;
        CacheModified = DateTime.MinValue;
        CacheLastLoadFull = DateTime.MinValue;
        CacheLastUpdateDB = DateTime.MinValue;

        CacheLicenseId = 0;
        CacheOwnerFullName = null;

        if (clearPath)
        {
          string localPath = null;
          string bucketName = null;
          if (Reference != null)
          {
            localPath = Reference.LocalStoragePath;
            bucketName = Reference.BucketName;
          }
          Reference = new ProjectReference(bucketName, null, localPath);
        }

        // Parameters are dropped whether or not clearPath is set.
        Parameters = null;
      }
    }

    /// <summary>
    /// Queue work that rebuilds projectsList. Entries still carrying this work's stamp at the end
    /// were found by neither scan and are removed. Entries still carrying its cloud_stamp were not
    /// found in the cloud.
    /// </summary>
    private class Work_GetProjectsList : vim.WorkersQueue.Work
    {
      /// <summary>
      /// LicensesUpdate and Cloud have no case in update(), so in those states each step only keeps
      /// the work alive while an asynchronous callback is pending.
      /// </summary>
      private enum State { Init, LicensesUpdate, Dirs, Files, BeginCloud, Cloud, Ended }
      private State state = State.Init;
      private DirectoryInfo[] dirs;
      private int iDir;
      private int page;
      /// <summary>
      /// Number of cloud entries asked for per page; see updateCloud for how this ends the paging.
      /// </summary>
      private int pageSize = 24;
      private int total;
      /// <summary>
      /// Licences keyed by id. While the map is empty, no licence check rejects anything, because
      /// both checks test Count &gt; 0 first.
      /// </summary>
      private Dictionary<int, UserInfo.License> licensesMap = new Dictionary<int, UserInfo.License>();

      /// <summary>
      /// Set by end() when the work is cancelled during the cloud phase. Pending callbacks read it
      /// and go straight to Ended.
      /// </summary>
      private bool requestCancel = false;

      public override bool start()
      {
        return true;
      }

      /// <summary>
      /// Hands handlers a copy, because updateInit passes projectsList itself, and later steps add
      /// entries to it and remove them.
      /// </summary>
      private void postAdded(List<ProjectItem> list)
      {
        if (OnProjectsListAdded != null)
          if (list.Count > 0)
          {
            list = new List<ProjectItem>(list);
            OnProjectsListAdded(list);
          }
      }

      private void postChanged(List<ProjectItem> list)
      {
        if (OnProjectsListChanged != null)
          if (list.Count > 0)
            OnProjectsListChanged(list);
      }

      /// <summary>
      /// Marks every entry with both stamps and republishes the whole list before any scan. A
      /// logged-in user first waits in LicensesUpdate until the licence request calls back.
      /// </summary>
      private void updateInit()
      {
        requestCancel = false;
        foreach (var prj in projectsList)
        {
          prj.stamp = this;
          prj.cloud_stamp = this;
        }
        postAdded(projectsList);

        if (UserInfo.IsLogin)
        {
          state = State.LicensesUpdate;
          RequestUpdateUserLicenses((ignore) =>
          {
            // A cancel that arrives while licences are loading ends the work without scanning.
            if (this.requestCancel)
            {
              this.state = State.Ended;
              return;
            }

            if (UserInfo.IsLogin)
              licensesUpdated(UserInfo.CurrentUser.GetLicenses());
            startUpdate();
          });
        }
        else
          startUpdate();
      }

      /// <summary>
      /// Adds only licence ids not yet in the map, so the first licence seen for an id wins.
      /// </summary>
      private void licensesUpdated(List<UserInfo.License> licenses)
      {
        foreach (var license in licenses)
        {
          if (!licensesMap.ContainsKey(license.id))
            licensesMap.Add(license.id, license);
        }

        startUpdate();
      }

      /// <summary>
      /// Takes a snapshot of the subfolders of cloudProjectsPath. If that folder does not exist,
      /// dirs stays unset and updateDirs moves straight to BeginCloud.
      /// </summary>
      private void startUpdate()
      {
        try
        {
          var root_dir = new DirectoryInfo(cloudProjectsPath);
          if (Directory.Exists(cloudProjectsPath))
            dirs = root_dir.GetDirectories();

          iDir = 0;
          state = State.Dirs;
        }
        catch (Exception ex)
        {
          Log.Write("Work_GetProjectsList.updateInit exception: {0}", ex.ToString());
          // A failure while listing folders skips the local scan but still lets the cloud phase
          // run.
          state = State.BeginCloud;
        }
      }

      /// <summary>
      /// Elapsed ticks between two Environment.TickCount readings, with the sign bit masked off so
      /// wrap-around still gives a small positive gap. Example: prev 100, cur 250 gives 150.
      /// Example: prev int.MaxValue-10, cur 5 gives 15.
      /// </summary>
      private int DeltaTicks(int cur, int prev)
      {
        cur &= int.MaxValue;
        prev &= int.MaxValue;
        if (cur >= prev)
          return cur - prev;

        return (cur + (int.MaxValue - prev));
      }

      /// <summary>
      /// Handles as many folders as fit in about 100 ms per update() call. iDir keeps the position
      /// between calls, and each slice publishes its own added and changed lists.
      /// </summary>
      private void updateDirs()
      {
        if (dirs != null && iDir < dirs.Length)
        {
          int tick_start = Environment.TickCount;
          List<ProjectItem> prjList_Added = new List<ProjectItem>();
          List<ProjectItem> prjList_Changed = new List<ProjectItem>();
          while (iDir < dirs.Length)
          {
            DirectoryInfo dir = dirs[iDir];
            try
            {
              // Folders whose names start with a dot, and the cdetmp folder, are never treated as
              // projects.
              if (dir.Name.StartsWith(".") || String.Equals(dir.Name, "cdetmp"))
              {
                iDir++;
                continue;
              }

              ProjectItem prj = null;
              Project project = null;

              string path = dir.FullName;

              if (path.EndsWith("" + Path.PathSeparator))
                path = path.Substring(0, path.Length - 1);

              // Each folder is paired with a project file of the same name plus .vimproj next to
              // it; if TryOpen returns null, the folder is skipped.
              project = Project.TryOpen(path + ".vimproj", null, true, true);

              if (project != null)
              {
                // The project is disposed at the end of this block, so everything the list needs
                // is copied into the ProjectItem first.
                using (project)
                {
                  var active = project.ParamAsBool(ProjectParamType.project_created);
                  // Only a project whose creation completed (project_created) is kept.
                  if (active)
                  {
                    var serverRegionDontMatch = false;
                    var licenseInvalid = false;
                    // Region and licence checks apply only to projects bound to a cloud bucket. If
                    // the user has no server region, every such project is rejected.
                    if (!string.IsNullOrEmpty(project.Params.bucketName))
                    {
                      // check serverRegion
                      if (UserInfo.CurrentUser.ServerRegion == null)
                        serverRegionDontMatch = true;
                      else
                      {
                        var ref_sregion_id = project.ParamAsString(ProjectParamType.region);
                        serverRegionDontMatch = !string.Equals(UserInfo.CurrentUser.ServerRegion.id, ref_sregion_id);
                      }
                      if (serverRegionDontMatch)
                        licenseInvalid = true;
                      else
                      {
                        var licenseId = project.ParamAsInt(ProjectParamType.license_id);
                        UserInfo.License license;
                        // A licence rejects the project only when its id is in the map and is not
                        // valid for auth; unknown or zero ids pass.
                        if (licenseId != 0 && licensesMap.Count > 0 && licensesMap.TryGetValue(licenseId, out license))
                          licenseInvalid = !license.isValidAuth;
                      }
                    }

                    if (!serverRegionDontMatch && !licenseInvalid)
                    {
                      // Selects the viewer revision before the item is built, because the
                      // ProjectItem constructor reads currentProjectRev to judge the preview.
                      if (!project.IsCleared)
                        project.Prj4_selectViewerRevision();

                      prj = new ProjectItem(dir, project);
                    }
                  }
                }

                if (prj != null)
                {
                  bool found_as_bucket = false;
                  // Looks for an existing entry first by full reference, then by bucket name
                  // alone.
                  int prj_index = projectsListIndexOf(prj.Reference);
                  if (prj_index < 0 && !string.IsNullOrEmpty(prj.Reference.BucketName))
                  {
                    prj_index = projectsListIndexOf(prj.Reference.BucketName); //found for nearest bucket
                    // If the bucket match already has cache data, this folder is ignored. That
                    // entry's stamp is left set, so this scan alone does not keep it.
                    found_as_bucket = prj_index >= 0 && projectsList[prj_index].HasCache;
                  }

                  if (!found_as_bucket)
                  {
                    // A project without a bucket counts as the user's. A cloud project counts when
                    // no cached team is found, or when a team member's email matches the current
                    // user.
                    var user_in_team = false;
                    if (string.IsNullOrEmpty(project.Params.bucketName))
                      user_in_team = true;
                    else
                    {
                      var team = MarkerAPI.Cache.TeamLoad(prj.Reference);
                      if (team != null)
                      {
                        foreach (var user_team in team)
                        {
                          if (UserInfo.IsUserEmailSameAsCurrent(user_team.EMail))
                          {
                            user_in_team = true;
                            break;
                          }
                        }
                      }
                      else
                        user_in_team = true;
                    }

                    if (user_in_team)
                    {
                      if (prj_index >= 0)
                      {
                        var prj_in_list = projectsList[prj_index];
                        if (prj_in_list.changeFromCache(prj))
                          prjList_Changed.Add(prj_in_list);

                        // Clearing the stamp only when it is this work's own keeps the entry from
                        // being deleted in updateEnded.
                        if (prj_in_list.stamp == this)
                          prj_in_list.stamp = null;
                      }
                      else
                      {
                        projectsList.Add(prj);
                        prjList_Added.Add(prj);
                      }
                    }
                  }
                }
              }
            }
            catch (Exception ex)
            {
              // A failing folder is logged and skipped; the scan goes on with the next one.
              Log.Write("Work_GetProjectsList.updateDirs exception: {0}", ex.ToString());
            }

            iDir++;

            // Time budget for one slice; the rest of the folders wait for the next update() call.
            if (DeltaTicks(Environment.TickCount, tick_start) > 100)
              break;
          }

          postAdded(prjList_Added);
          postChanged(prjList_Changed);
          // Only once every folder is done does the work move on; otherwise the state stays Dirs.
          if (iDir >= dirs.Length)
            state = State.BeginCloud;
        }
        else
          state = State.BeginCloud;
      }

      /// <summary>
      /// The cloud phase needs a live connection, a logged-in user and a server region id. Without
      /// them the work ends and skips the cloud.
      /// </summary>
      private void updateBeginCloud()
      {
        if (!Web.LastConnected || !UserInfo.IsLogin || UserInfo.CurrentUser.ServerRegion == null || String.IsNullOrEmpty(UserInfo.CurrentUser.ServerRegion.id))
        {
          state = State.Ended;
          return;
        }

        page = 0;
        state = State.Cloud;
        updateCloud();
      }

      private void updateCloud()
      {
        // Requests one page. The callback either ends the work or asks for the next page itself,
        // so pages load one after another while update() idles in the Cloud state.
        RevisionControl.RequestListProjects(page, pageSize, true, (resInfo, lst, _total) =>
        {
          if (this.requestCancel)
          {
            this.state = State.Ended;
            return;
          }

          if (!resInfo.IsOk)
          {
            if (OnProjectsListCloudError != null)
              OnProjectsListCloudError(resInfo);
            state = State.Ended;
          }
          else
          {
            total = _total;
            var prjList_Added = new List<ProjectItem>();
            var prjList_Changed = new List<ProjectItem>();

            foreach (ProjectInfo info in lst)
            {
              ProjectItem prj = new ProjectItem(info);
              var licensedId = prj.CloudLicenseId;
              UserInfo.License license;
              // Cloud entries whose known licence is not valid for auth are dropped and leave the
              // list untouched.
              if (licensedId != 0 && licensesMap.Count > 0 && licensesMap.TryGetValue(licensedId, out license) && !license.isValidAuth)
              {
                prj = null;
              }
              else
              {
                // Matches an existing entry the same way the folder scan does: full reference
                // first, then bucket name.
                int idx = projectsListIndexOf(prj.Reference);
                if (idx < 0)
                  idx = projectsListIndexOf(prj.Reference.BucketName);

                if (idx >= 0)
                {
                  var prj_in_list = projectsList[idx];
                  if (prj_in_list.changeFromCloud(prj))
                    prjList_Changed.Add(prj_in_list);

                  if (prj_in_list.stamp == this)
                    prj_in_list.stamp = null;
                  // Clearing cloud_stamp records that the cloud still lists this entry, so
                  // updateEnded will not mark it as lost.
                  if (prj_in_list.cloud_stamp == this)
                    prj_in_list.cloud_stamp = null;
                }
                else
                {
                  projectsList.Add(prj);
                  prjList_Added.Add(prj);
                }
              }
            }

            postAdded(prjList_Added);
            postChanged(prjList_Changed);

            page++;
            // Stops once the pages asked for cover total. Example: total 50 and pageSize 24 stops
            // after page index 2, at 72 > 50. With total 48, page index 2 is still requested,
            // because 48 > 48 is false.
            if (page * pageSize > total)
            {
              state = State.Ended;
            }
            else
              updateCloud();
          }
        });
      }

      /// <summary>
      /// Final pass. Entries no scan claimed are removed and reported as deleted. Entries found
      /// only on disk get CloudUpdated set and CloudRevizion cleared.
      /// </summary>
      private void updateEnded()
      {
        List<ProjectItem> updateListRemoved = new List<ProjectItem>();
        List<ProjectItem> updateListMarked = new List<ProjectItem>();
        foreach (var info in projectsList)
        {
          // stamp is checked first, so an entry still carrying both marks is removed, not flagged.
          if (info.stamp == this)
            updateListRemoved.Add(info);
          else if (info.cloud_stamp == this)
          {
            info.CloudUpdated = true;
            info.CloudRevizion = null;
            updateListMarked.Add(info);
          }
        }

        if (updateListRemoved.Count > 0)
        {
          foreach (var info in updateListRemoved)
            projectsList.Remove(info);

          if (OnProjectsListDeleted != null)
            OnProjectsListDeleted(updateListRemoved);
        }

        if (updateListMarked.Count > 0 && OnProjectsListChanged != null)
          OnProjectsListChanged(updateListMarked);

        // When online and logged in, any entry not yet marked CloudUpdated is marked now and
        // reported as changed.
        if (Web.LastConnected && UserInfo.IsLogin)
        {
          List<ProjectItem> lostItems = new List<ProjectItem>();
          foreach (var info in projectsList)
          {
            if (info.CloudUpdated == false)
            {
              info.CloudUpdated = true;
              lostItems.Add(info);
            }
          }

          if (lostItems.Count > 0 && OnProjectsListChanged != null)
            OnProjectsListChanged(lostItems);
        }
      }

      /// <summary>
      /// Runs one step of the current state. It returns false only after Ended has been processed,
      /// which finishes the work; progress is always 0.
      /// </summary>
      public override bool update(out float progress)
      {
        progress = 0;
        switch (state)
        {
          case State.Init: updateInit(); break;
          case State.Dirs: updateDirs(); break;
          case State.BeginCloud: updateBeginCloud(); break;
          case State.Ended: updateEnded(); return false;
        }
        return true;
      }

      /// <summary>
      /// Only a cancel during the cloud phase needs handling, since that is when a request callback
      /// can still arrive.
      /// </summary>
      public override void end(bool canceled)
      {
        if (canceled && (state == State.Cloud))
        {
          requestCancel = true;
          vim.WorkersQueue.AddWaitCancel(this);
        }
      }

      /// <summary>
      /// Reports true while state is still Cloud, which lasts until the pending callback sees
      /// requestCancel and sets Ended.
      /// </summary>
      public override bool endWaitCancel()
      {
        return state == State.Cloud;
      }
    }

    /// <summary>
    /// Id, name and system value of an access role, as read from JSON or given directly.
    /// </summary>
    public class EdAccessRoleHeader
    {
      public int Id { get; private set; }
      public string Name { get; set; }
      public int System { get; private set; }

      public override string ToString()
      {
        return Name;
      }

      /// <summary>
      /// Only a positive Id counts as a real role.
      /// </summary>
      public bool IsValid()
      {
        return Id > 0;
      }

      /// <summary>
      /// Roles with a positive System value cannot be assigned; zero or negative can.
      /// </summary>
      public bool IsAssignable()
      {
        return this.System <= 0;
      }

      public void set(EdAccessRoleHeader other)
      {
        this.Id = other.Id;
        this.Name = other.Name;
        this.System = other.System;
      }

      public EdAccessRoleHeader(int id, string name)
      {
        this.Id = id;
        this.Name = name;
      }

      /// <summary>
      /// Reads id, name and system when present. A missing name becomes an empty string, but with
      /// null data Name stays null and Id stays 0.
      /// </summary>
      public EdAccessRoleHeader(JsonData data)
      {
        if (data != null)
        {
          string name;
          int intValue;
          if (data.TryGetValue("id", out intValue))
            Id = intValue;
          if (data.TryGetValue("name", out name))
            Name = name;

          if (Name == null)
            Name = String.Empty;

          if (data.TryGetValue("system", out intValue))
            this.System = intValue;
        }
      }
    }

    /// <summary>
    /// A role made of three parts that are set separately; it counts as valid only once all three
    /// are present.
    /// </summary>
    public class EdAccessRole
    {
      /// <summary>
      /// One flag per permission, exchanged with the server as a JSON object of 1/0 values.
      /// </summary>
      public class Permissions
      {
        public bool edit_3d;
        public bool append_3d;
        public bool edit_2d;
        public bool append_2d;
        public bool add_edit_viewpoints;
        public bool add_edit_videotracks;
        public bool view_public_issues;
        public bool create_issue;
        public bool comment_issue;
        public bool edit_issue_status;
        public bool close_issue;
        public bool edit_issue_title;
        public bool edit_issue_priority;
        public bool edit_issue_deadline;
        public bool edit_issue_assignee;
        public bool edit_issue_reporter;
        public bool edit_issue_watchers;
        public bool edit_issue_visibility;
        public bool tag_issue;
        public bool create_new_tags;
        public bool rename_and_remove_tags;
        public bool edit_issue_markup;
        public bool delete_issue;
        public bool manage_project_rights;
        public bool revert_project_to_older_revision;
        public bool edit_issue_filter_preset;
        public bool export_sheets_to_pdf;
        public bool export_project_to_exe;
        public bool manage_issue_preset;
        public bool export_to_ifc;
        public bool manage_favorite_property_set;
        public bool manage_search_set;
        public bool manage_object_properties;
        public bool assign_object_properties;
        public bool manage_appearance_templates;
        public bool allow_clash_sync;
        public bool clash_test_admin;
        public bool create_clash_test;
        public bool view_public_clash_test;

        /// <summary>
        /// Formats one member. Example: ("edit_3d", true, false) gives "edit_3d":1 followed by a
        /// comma; the last member passes true, so no trailing comma is written.
        /// </summary>
        private string toJson(string field_name, bool field, bool last)
        {
          return String.Format("\"{0}\":{1}{2}", field_name, field ? 1 : 0, last ? "" : ",");
        }

        /// <summary>
        /// Several JSON keys differ from the field names, for example rename_and_remove_tags is
        /// written as manage_issue_tags_across_project. The constructor reads the same keys, so a
        /// round trip keeps every flag.
        /// </summary>
        public string toJson()
        {
          StringBuilder b = new StringBuilder();
          b.Append("{");

          b.Append(toJson("edit_3d", edit_3d, false));
          b.Append(toJson("append_3d", append_3d, false));
          b.Append(toJson("edit_2d", edit_2d, false));
          b.Append(toJson("append_2d", append_2d, false));
          b.Append(toJson("add_edit_viewpoints", add_edit_viewpoints, false));
          b.Append(toJson("add_edit_videotracks", add_edit_videotracks, false));
          b.Append(toJson("view_public_issues", view_public_issues, false));
          b.Append(toJson("create_issue", create_issue, false));
          b.Append(toJson("comment_issue", comment_issue, false));
          b.Append(toJson("edit_issue_status", edit_issue_status, false));
          b.Append(toJson("close_issue", close_issue, false));
          b.Append(toJson("edit_issue_title", edit_issue_title, false));
          b.Append(toJson("edit_issue_priority", edit_issue_priority, false));
          b.Append(toJson("edit_issue_deadline", edit_issue_deadline, false));
          b.Append(toJson("edit_issue_assignee", edit_issue_assignee, false));
          b.Append(toJson("edit_issue_reporter", edit_issue_reporter, false));
          b.Append(toJson("edit_issue_watchers", edit_issue_watchers, false));
          b.Append(toJson("edit_issue_visibility", edit_issue_visibility, false));
          b.Append(toJson("tag_issue", tag_issue, false));
          b.Append(toJson("create_new_tags", create_new_tags, false));
          b.Append(toJson("manage_issue_tags_across_project", rename_and_remove_tags, false));
          b.Append(toJson("edit_issue_markup", edit_issue_markup, false));
          b.Append(toJson("delete_issue", delete_issue, false));
          b.Append(toJson("manage_project_rights", manage_project_rights, false));
          b.Append(toJson("revert_project_to_older_revision", revert_project_to_older_revision, false));
          b.Append(toJson("manage_issue_filter_set", edit_issue_filter_preset, false));
          b.Append(toJson("manage_export_sheets_to_pdf", export_sheets_to_pdf, false));
          b.Append(toJson("manage_export_project_to_exe", export_project_to_exe, false));
          b.Append(toJson("manage_issue_preset", manage_issue_preset, false));
          b.Append(toJson("export_to_ifc", export_to_ifc, false));
          b.Append(toJson("manage_favorite_property_set", manage_favorite_property_set, false));
          b.Append(toJson("manage_search_set", manage_search_set, false));
          b.Append(toJson("manage_object_properties", manage_object_properties, false));
          b.Append(toJson("assign_object_properties", assign_object_properties, false));
          b.Append(toJson("manage_appearance_templates", manage_appearance_templates, false));
          b.Append(toJson("allow_clash_sync", allow_clash_sync, false));
          b.Append(toJson("clash_test_admin", clash_test_admin, false));
          b.Append(toJson("create_clash_test", create_clash_test, false));
          b.Append(toJson("view_public_clash_test", view_public_clash_test, true));

          b.Append("}");
          return b.ToString();
        }

        //attention! "data.GetValue" overrides values
        private void fromJson(JsonData data, string field_name, ref bool field)
        {
          // The field is assigned on every call whether or not the key was found, and any nonzero
          // integer counts as true.
          int value;
          data.TryGetValue(field_name, out value);
          field = value != 0;
        }

        /// <summary>
        /// With null data every permission stays false.
        /// </summary>
        public Permissions(JsonData data)
        {
          if (data != null)
          {
            fromJson(data, "edit_3d", ref this.edit_3d);
            fromJson(data, "append_3d", ref this.append_3d);
            fromJson(data, "edit_2d", ref this.edit_2d);
            fromJson(data, "append_2d", ref this.append_2d);
            fromJson(data, "add_edit_viewpoints", ref this.add_edit_viewpoints);
            fromJson(data, "add_edit_videotracks", ref this.add_edit_videotracks);

            fromJson(data, "view_public_issues", ref this.view_public_issues);
            fromJson(data, "create_issue", ref this.create_issue);
            fromJson(data, "comment_issue", ref this.comment_issue);
            fromJson(data, "edit_issue_status", ref this.edit_issue_status);
            fromJson(data, "close_issue", ref this.close_issue);
            fromJson(data, "edit_issue_title", ref this.edit_issue_title);
            fromJson(data, "edit_issue_priority", ref this.edit_issue_priority);
            fromJson(data, "edit_issue_deadline", ref this.edit_issue_deadline);
            fromJson(data, "edit_issue_assignee", ref this.edit_issue_assignee);
            fromJson(data, "edit_issue_reporter", ref this.edit_issue_reporter);
            fromJson(data, "edit_issue_watchers", ref this.edit_issue_watchers);
            fromJson(data, "edit_issue_visibility", ref this.edit_issue_visibility);
            fromJson(data, "tag_issue", ref this.tag_issue);
            fromJson(data, "create_new_tags", ref this.create_new_tags);
            fromJson(data, "manage_issue_tags_across_project", ref this.rename_and_remove_tags);
            fromJson(data, "edit_issue_markup", ref this.edit_issue_markup);
            fromJson(data, "delete_issue", ref this.delete_issue);
            fromJson(data, "manage_project_rights", ref this.manage_project_rights);
            fromJson(data, "revert_project_to_older_revision", ref this.revert_project_to_older_revision);
            fromJson(data, "manage_issue_filter_set", ref this.edit_issue_filter_preset);
            fromJson(data, "manage_export_sheets_to_pdf", ref this.export_sheets_to_pdf);
            fromJson(data, "manage_export_project_to_exe", ref this.export_project_to_exe);
            fromJson(data, "manage_issue_preset", ref this.manage_issue_preset);

            fromJson(data, "export_to_ifc", ref this.export_to_ifc);
            fromJson(data, "manage_favorite_property_set", ref this.manage_favorite_property_set);
            fromJson(data, "manage_search_set", ref this.manage_search_set);
            fromJson(data, "manage_object_properties", ref this.manage_object_properties);
            fromJson(data, "assign_object_properties", ref this.assign_object_properties);
            fromJson(data, "manage_appearance_templates", ref this.manage_appearance_templates);

            fromJson(data, "allow_clash_sync", ref this.allow_clash_sync);
            fromJson(data, "clash_test_admin", ref this.clash_test_admin);
            fromJson(data, "create_clash_test", ref this.create_clash_test);
            fromJson(data, "view_public_clash_test", ref this.view_public_clash_test);
          }
        }

        public Permissions()
        {
        }
      }

      /// <summary>
      /// Counts of projects and members using a role; both stay 0 when data is null.
      /// </summary>
      public class Stats
      {
        public int projects;
        public int members;
        public Stats(JsonData data)
        {
          if (data != null)
          {
            data.TryGetValue("projects", out projects);
            data.TryGetValue("members", out members);
          }
        }
        public Stats()
        {

        }
      }

      public EdAccessRoleHeader header { get; private set; }
      public Permissions permissions { get; private set; }
      public Stats stats { get; private set; }

      public bool IsValid()
      {
        // Requires header, permissions and stats, so a role built from a header alone is not valid
        // until the other two are set.
        return header != null && permissions != null && stats != null && header.Id > 0;
      }

      public void set(EdAccessRoleHeader header)
      {
        this.header = header;
      }

      public void set(Permissions permissions)
      {
        this.permissions = permissions;
      }

      public void set(Stats stats)
      {
        this.stats = stats;
      }

      /// <summary>
      /// Takes other's header, permissions and stats objects themselves, so both roles then refer
      /// to the same three objects.
      /// </summary>
      public void set(EdAccessRole other)
      {
        set(other.header);
        set(other.permissions);
        set(other.stats);
      }

      /// <summary>
      /// Replaces permissions and stats only when their keys are present; the header is never read
      /// from this JSON.
      /// </summary>
      public void set(JsonData data)
      {
        if (data != null)
        {
          JsonData jdata;
          if (data.TryGetValue("permissions", out jdata))
            permissions = new Permissions(jdata);

          if (data.TryGetValue("statistics", out jdata))
            stats = new Stats(jdata);
        }
      }

      /// <summary>
      /// Starts with only a header; permissions and stats stay null until set.
      /// </summary>
      public EdAccessRole(EdAccessRoleHeader header)
      {
        this.header = header;
      }
    }

    /// <summary>
    /// Outcome of a team invite: per-email results grouped by category, seat usage and the invite
    /// link.
    /// </summary>
    public class ProjectTeamRoleInviteResult
    {
      public class Member
      {
        public enum Category { Invited, Added, Guests, Changed }
        public Category category;
        public string email;
        public Result result;
      }
      public int slots_busy;
      public int slots_total;
      public string link; //invite link
      public List<Member> members = new List<Member>();
    }

    public class ProjectReportMember
    {
      public string email;
      public int period;
      public bool active;
      /// <summary>
      /// Fields are read only when the JSON is an object; otherwise they keep their defaults.
      /// </summary>
      public ProjectReportMember(JsonData json)
      {
        if (json != null && json.IsObject)
        {
          json.TryGetValue("email", out email);
          json.TryGetValue("period", out period);
          json.TryGetValue("active", out active);
        }
      }
    }

    /// <summary>
    /// Options gathered for creating a project: its name, licence, cloud or shared location,
    /// storage settings and an optional thumbnail.
    /// </summary>
    public class CreateProjectParams
    {
      public string name;
      public UserInfo.License license;
      public bool is_cloud;
      public string shared_location_path;
      // Set by the v4 to v5 conversion (RequestConvert425Step1)
      public string Thumbnail_contentType;
      public Stream Thumbnail_stream;
      public ralveto.ProjectParams.CloudStorage cloudStorage;
      public bool convert425;
      public ProjectExternalLinks external_links;
    }

    private partial class TaskDublicate
    {
    }


  }
}
