/*
 * Converts clash-test records between LitJson data and the SClashesTest struct, works out which
 * fields differ between two copies, and accumulates per-revision statistics from clashes and
 * groups. FromJson fills the struct in place through a ref receiver and hands the tag and member
 * arrays to private helpers. ToJson writes a test with one revision, whose nested object comes
 * from SClashesTestRevision.ToJson. Compare returns a ChangedField bit mask, and the two
 * ClashesUpdateStep overloads add to a SClashesTestStat passed by ref, one overload per clash and
 * one per group.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LitJson;

using vim;
using static Evvirel.Clashes.ClashesAPI;

namespace Evvirel.Clashes
{
  public static class SClashesTestExtensions
  {
    /// <summary>
    /// Every key here is read through the indexer, so the JSON must carry all of them. Any nonzero
    /// visibility integer counts as public.
    /// </summary>
    public static void FromJson(this ref SClashesTest test, JsonData json)
    {
      test.GUID = Utils.fromJson(json["uuid"]);
      test.Name = json["title"].GetString();
      test.IsPublic = json["visibility"].GetInt() != 0;
      test.Autor = json["authorEmail"].GetString();
      test.Created = DateTime.Parse(json["createdAt"].GetString(), DateTimeFormatInfo.InvariantInfo);
      // A parsed date equal to the SMarker.dateZero sentinel is stored as DateTime.MinValue, the
      // same normalization the revision parser applies.
      if (test.Created == SMarker.dateZero) test.Created = DateTime.MinValue;
      test.LockAuthor = json["lockedByUserEmail"].GetString();
      // A non-empty lock author alone marks the test as locked, and lockedAt and isMyLock are read
      // only in that case. When the test is unlocked, LockDateTime is left with whatever value the
      // struct already held.
      if (!String.IsNullOrEmpty(test.LockAuthor))
      {
        test.IsLock = true;
        test.LockDateTime = DateTime.Parse(json["lockedAt"].GetString(), DateTimeFormatInfo.InvariantInfo);
        test.IsMyLock = json["isMyLock"].GetBoolean();
      }
      else
      {
        test.IsLock = false;
        test.IsMyLock = false;
      }
      test.LastITSyncedResultState_GUID = Utils.fromJson(json["lastItSynced"]);

      test.tagsFromJson(json["tags"]);
      test.editorsFromJson(json["members"]);
    }
    /// <summary>
    /// A JSON null gives an empty list rather than null, so Tags is always non-null after FromJson.
    /// Capacity is preset to the element count.
    /// </summary>
    private static void tagsFromJson(this ref SClashesTest test, JsonData json)
    {
      if (json != null)
      {
        int n = json.Count;
        test.Tags = new List<string>(n);
        for (int i = 0; i < n; ++i)
        {
          test.Tags.Add(json[i].GetString());
        }
      }
      else
        test.Tags = new List<string>();
    }
    /// <summary>
    /// Each member object maps email to Email and the integer role to Permission. As with tags,
    /// null input gives an empty list.
    /// </summary>
    private static void editorsFromJson(this ref SClashesTest test, JsonData json)
    {
      if (json != null)
      {
        int n = json.Count;
        test.Editors = new List<SClashesTestEditor>(n);
        for (int i = 0; i < n; ++i)
        {
          var jj = json[i];
          var editor = new SClashesTestEditor
          {
            Email = jj["email"].GetString(),
            Permission = jj["role"].GetInt()
          };
          test.Editors.Add(editor);
        }
      }
      else
        test.Editors = new List<SClashesTestEditor>();
    }

    /// <summary>
    /// Writes uuid, title, visibility as 1 or 0, tags, members and the nested revision, in that
    /// order. Author, creation date, lock fields and lastItSynced are read by FromJson but are not
    /// written here.
    /// </summary>
    public static string ToJson(this in SClashesTest test, SClashesTestRevision Revision, ClashesTestCustomization Customization, ClashesTestResult Result)
    {
      var w = new JsonWriter();
      w.WriteObjectStart();

      w.WritePropertyName("uuid");
      w.Write(test.GUID.ToString());

      w.WritePropertyName("title");
      w.Write(test.Name);

      w.WritePropertyName("visibility");
      w.Write(test.IsPublic?1:0);

      w.WritePropertyName("tags");
      TagsToJson(test.Tags, w);
      w.WritePropertyName("members");
      EditorsToJson(test.Editors, w);



      w.WritePropertyName("revision");
      Revision.ToJson(w, Customization, Result);


      w.WriteObjectEnd();
      return w.ToString();
    }



    /// <summary>
    /// Always emits an array. A null list makes the ?. comparison false, so null and empty both
    /// become [].
    /// </summary>
    public static void TagsToJson(List<string> tags, JsonWriter w)
    {
      w.WriteArrayStart();
      if (tags?.Count > 0)
      {
        foreach (var iter in tags)
          JsonMapper.ToJson(iter, w);
      }
      w.WriteArrayEnd();
    }

    /// <summary>
    /// Each editor becomes an object with email and role, and null or empty input writes [].
    /// </summary>
    public static void EditorsToJson(IReadOnlyCollection<SClashesTestEditor> editors, JsonWriter w)
    {
      w.WriteArrayStart();
      if (editors != null && editors.Count > 0)
      {
        foreach (var v in editors)
        {
          {
            w.WriteObjectStart();
            w.WritePropertyName("email");
            w.Write(v.Email);
            w.WritePropertyName("role");
            w.Write(v.Permission);
            w.WriteObjectEnd();
          }
        }
      }
      w.WriteArrayEnd();
    }

    /// <summary>
    /// Only the Name, Locked, Tags, Editors, LastITSyncedResultState and IsPublic bits can be set.
    /// Locked is raised when IsLock, IsMyLock or LockDateTime differs, or when the lock authors
    /// differ ignoring case. Example: a rename plus an unlock gives Name|Locked = 1|4 = 5.
    /// </summary>
    public static ClashesAPI.ChangedField Compare(this in SClashesTest test, SClashesTest other)
    {
      var flag = ClashesAPI.ChangedField.None;
      if (!string.Equals(test.Name, other.Name))
        flag |= ClashesAPI.ChangedField.Name;
      if (!(test.IsLock == other.IsLock && test.IsMyLock == other.IsMyLock && String.Equals(test.LockAuthor, other.LockAuthor, StringComparison.InvariantCultureIgnoreCase) && test.LockDateTime == other.LockDateTime))
      {
        flag |= ClashesAPI.ChangedField.Locked;
      }
      
      if (!Utils.IsEquals(test.Tags,other.Tags, false))
        flag |= ClashesAPI.ChangedField.Tags;

      if (!SClashesTestEditor.IsEquals(test.Editors, other.Editors, true))
        flag |= ClashesAPI.ChangedField.Editors;

      if (test.LastITSyncedResultState_GUID != other.LastITSyncedResultState_GUID)
        flag |= ClashesAPI.ChangedField.LastITSyncedResultState;

      if(test.IsPublic != other.IsPublic )
        flag |= ClashesAPI.ChangedField.IsPublic;
      
      return flag;
    }
    /// <summary>
    /// Counts one clash. A new clash adds to ClashesNew, status 0 counts as clashing and any other
    /// status as resolved. A clash with an empty GroupGUID also counts as its own group, and it is
    /// reviewed only when IssueGUID is empty and ReviewStatus is REVIEWED or AutoApproved. Example:
    /// a new ungrouped clash of status 0 adds one each to ClashesNew, ClashesClashing, GroupsNew
    /// and GroupsClashing.
    /// </summary>
    public static void ClashesUpdateStep(this ref SClashesTestStat testStat,ClashesAPI.IClash clash)
    {
      if(clash.IsNew)testStat.ClashesNew++;
      if (clash.Status == 0)
        testStat.ClashesClashing++;
      else
        testStat.ClashesResolved++;
      if(clash.GroupGUID == Guid.Empty)
      {
        if (clash.IsNew) testStat.GroupsNew++;
        if (clash.Status == 0)
          testStat.GroupsClashing++;
        else
          testStat.GroupsResolved++;
        if(clash.IssueGUID != Guid.Empty)

        {

        }
        else if( clash.ReviewStatus == ClashReviewStatus.REVIEWED || clash.ReviewStatus == ClashReviewStatus.AutoApproved)
          testStat.GroupsReviewed++;
      }
    }
    /// <summary>
    /// Counts one group. GroupsNew rises at most once because the loop stops at the first new
    /// clash. Clashing versus resolved comes from GetClashStatus over the same clashes, so the
    /// sequence is enumerated up to twice. The reviewed rule matches the ungrouped-clash overload.
    /// </summary>
    public static void ClashesUpdateStep(this ref SClashesTestStat testStat, ClashesAPI.IClashGroup group, System.Collections.Generic.IEnumerable<ClashesAPI.IClash> clashes)
    {
      foreach(var clash in clashes)
        if (clash.IsNew)
        {
          testStat.GroupsNew++;
          break;
        }

      if (group.GetClashStatus(clashes) == 0)
        testStat.GroupsClashing++;
      else
        testStat.GroupsResolved++;

      if(group.IssueGUID != Guid.Empty){}
      else if (group.ReviewStatus == ClashReviewStatus.REVIEWED || group.ReviewStatus == ClashReviewStatus.AutoApproved)
        testStat.GroupsReviewed++;
    }
  }
}
