/*
 * Declares the shared vocabulary of the clash API inside the partial ClashesAPI class: a
 * run-statistics log formatter, flag and state enums, and the interfaces through which tests,
 * revisions, customizations, results, clashes and groups are read and edited. IClashesTest exposes
 * a test and one IClashesTestRevision, which in turn links a customization and a result. IClash
 * and IClashGroup both extend IClashBase, so issue, review, box and camera data have the same
 * shape for single clashes and groups. Setters and edit calls report through
 * amazon.lib.ResultInfo, and the result and paging structs pair such a ResultInfo with returned
 * items.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Evvirel.Clashes
{
  public partial class ClashesAPI
  {
    public partial class RunTestStat
    {
      /// <summary>
      /// Builds a multi-line report from the RunTestStat counters and appends only the entries
      /// whose value is nonzero. Each verbatim literal begins with its own embedded line break, so
      /// every entry starts a new line, and leading spaces mark sub-items. Example: with only
      /// debugTotalRunElapsed = 120 and debugClashingElapsed = 80 set and an empty grouping string,
      /// the result is a break, time total: 120 ms, a break, Clashing: 80 ms, then the closing \n.
      /// </summary>
      public string GetLogString() {
        var msg = string.Empty;
        if (debugTotalRunElapsed != 0)
          msg += string.Format(@"
time total: {0} ms", debugTotalRunElapsed);
        #region clashing
        if (debugClashingElapsed != 0)
          msg += string.Format(@"
Clashing: {0} ms", debugClashingElapsed);
        #endregion clashing
        #region compare results
        if (debugCheckManualRemovedClosedReopenedIssuesElaspsed != 0)
          msg += string.Format(@"
ManualRemovedClosedReopenedIssues: {0} ms", debugCheckManualRemovedClosedReopenedIssuesElaspsed);
        #endregion compare results
        #region grouping
        if (debugGroupingTotalElasped != 0)
          msg += string.Format(@"
Grouping total: {0} ms", debugGroupingTotalElasped);
        // Appended unconditionally, unlike the entries around it. A null string adds nothing,
        // because C# string concatenation treats null as empty.
        msg += debugGroupingsString;
        #endregion grouping
        #region metadata
        if (debugMetadataElapsed_Total != 0)
          msg += string.Format(@"
Metadata: {0} ms", debugMetadataElapsed_Total);
        if (debugMetadataElapsed_Levels != 0)
          msg += string.Format(@"
 Levels {0} ms", debugMetadataElapsed_Levels);
        if (debugMetadataElapsed_Grids != 0)
          msg += string.Format(@"
 Grids {0} ms", debugMetadataElapsed_Grids);
        if (debugMetadataElapsed_Rooms != 0)
          msg += string.Format(@"
 Rooms {0} ms", debugMetadataElapsed_Rooms);
        if (debugMetadataElapsed_Zones != 0)
          msg += string.Format(@"
 Zones {0} ms", debugMetadataElapsed_Zones);
        if (debugMetadataElapsed_Spaces != 0)
          msg += string.Format(@"
 Spaces {0} ms", debugMetadataElapsed_Spaces);
        #endregion metadata
        #region appearance and screenshots
        if (debugElapsedTotalAppearanceAndScreenshot != 0)
          msg += string.Format(@"
Appearance and screenshots: {0} ms ", debugElapsedTotalAppearanceAndScreenshot);
        // Although it sits among the timings, screenshotsTaken is a count, so it is printed
        // without a unit.
        if (screenshotsTaken != 0)
          msg += string.Format(@"
 Screenshots count {0}", screenshotsTaken);
        if (debugElapsedAppearance != 0)
          msg += string.Format(@"
 Appearance {0} ms", debugElapsedAppearance);
        if (debugElapsedBox != 0)
          msg += string.Format(@"
 Box {0} ms", debugElapsedBox);
        if (debugElapsedBox_GetAABB != 0)
          msg += string.Format(@"
   aabb: {0} ms", debugElapsedBox_GetAABB);
        if (debugElapsedCamera != 0)
          msg += string.Format(@"
 Camera {0} ms", debugElapsedCamera);
        if (debugWaitForRender != 0)
          msg += string.Format(@"
 WaitForRender {0} ms", debugWaitForRender);
        #endregion appearance and screenshots
        // Separates the timing section above from the count section below, which is printed even
        // when every value is zero.
        msg += "\n";
        #region other stuff
        if (selectedACount != 0)
          msg += string.Format(@"
 selectedACount {0}", selectedACount);
        if (selectedBCount != 0)
          msg += string.Format(@"
 selectedBCount {0}", selectedBCount);
        if (debugClashesFound != 0)
          msg += string.Format(@"
 ClashesFound {0}", debugClashesFound);
        if (debugGroupsComposed != 0)
          msg += string.Format(@"
 GroupsComposed {0}", debugGroupsComposed);
        if (closedIssuesCount != 0)
          msg += string.Format(@"
 closedIssuesCount {0}", closedIssuesCount);
        if (reopenedIssuesCount != 0)
          msg += string.Format(@"
 reopenedIssuesCount {0}", reopenedIssuesCount);
        if (createdIssuesCount != 0)
          msg += string.Format(@"
 createdIssuesCount {0}", createdIssuesCount);
        if (evvirelIdDublicatesCount != 0)
          msg += string.Format(@"
 evvirelIdDublicatesCount {0}", evvirelIdDublicatesCount);
        if (removedClashesCount != 0)
          msg += string.Format(@"
 removedClashesCount {0}", removedClashesCount);
        if (removedGroupsCount != 0)
          msg += string.Format(@"
 removedGroupsCount {0}", removedGroupsCount);
        if (addedClashesCount != 0)
          msg += string.Format(@"
 addedClashesCount {0}", addedClashesCount);
        if (addedSingleGroupsCount != 0)
          msg += string.Format(@"
 addedSingleGroupsCount {0}", addedSingleGroupsCount);
        if (addedGroupsCount != 0)
          msg += string.Format(@"
 addedGroupsCount {0}", addedGroupsCount);
        #endregion other stuff
        return msg;
      }
    }

    #region test: search folder tree call
    /// <summary>
    /// Each member holds a distinct bit, so changes combine with | and are tested with &amp;. For
    /// example, Name|Tags|IsPublic is 1 + 8 + 512 = 521, and None means no tracked field differs.
    /// SClashesTestExtensions.Compare raises only some of these bits.
    /// </summary>
    [Flags]
    public enum ChangedField
    {
      None = 0,
      Name = 1 << 0,
      IsLocal = 1 << 1,
      Locked = 1 << 2,
      Tags = 1 << 3,
      Editors = 1 << 4,
      LastITSyncedResultState = 1 << 5,
      Customization = 1 << 6,
      Result = 1 << 7,
      Stats = 1 << 8,
      IsPublic = 1 << 9,
      IsVisible = 1 << 10,
    }
    public struct StoredContext
    {
      public bool ShowIssueBubblesIn3D;
      public bool ShowGridsIn3D;
      public settings.GridsIn3DMode GridsIn3DMode;      
    }
    public enum ProgressState
    {
      LOADING_ISSUES,
      CLASH_DETECTION,
      GROUPING,
      PROCESSING_ISSUES,
    }

    public enum RightsEnum
    {
      None = 0,
      EditResult = 1,
      Admin = 2,
    }

    /// <summary>
    /// A get-only view of one clash test, so edits go through other calls. The lock state is split
    /// across IsLocked, IsLockedByMe, LockAuthor and LockDateTime, and Revision links the test to
    /// one IClashesTestRevision.
    /// </summary>
    public interface IClashesTest
    {
      Guid GUID { get; }
      string Name { get; }
      bool IsLocal { get; }
      bool IsChanged { get; }
      string Autor { get; }
      DateTime Created { get; }
      bool IsPublic { get; }
      
      // flags
      bool IsLocked { get; }
      bool IsLockedByMe { get; }
      string LockAuthor { get; }
      DateTime LockDateTime { get; }

      IEnumerable<string> Tags { get; }
      IEnumerable<SClashesTestEditor> Editors { get; }

      Guid LastITSyncedResultState { get; }

      IClashesTestRevision Revision { get; }
    }

    /// <summary>
    /// Property names match the SClashesTestRevision fields that SClashesTestRevisionExtensions
    /// reads and writes, without the _GUID suffix. Stat is a SClashesTestStat value of the kind the
    /// ClashesUpdateStep overloads accumulate.
    /// </summary>
    public interface IClashesTestRevision
    {
      int Number { get; }
      bool IsRemoved { get; }
      string Autor { get; }
      DateTime Created { get; }

      IClashesTestCustomization Customization { get; }

      Guid CustomizationState {get;}
      Guid CustomizationSelectionState {get;}
      Guid CustomizationRuleState { get; }

      IClashesTestResult Result { get; }
      Guid ResultState { get; }
      Guid Result3dState { get; }
      Guid ResultSelectionState { get; }
      Guid ResultRuleState { get; }

      SClashesTestStat Stat { get; }
      
      DateTime LocalCreatedAt { get; }
      string LocalCreatedBy { get; }
      DateTime ClashDetectionAt { get; }
      string ClashDetectionBy { get; }
      DateTime SyncITAt { get; }
      string SyncITBy { get; }        
    }

    /// <summary>
    /// Every setter takes isFlushChanges, which defaults to true, and returns an
    /// amazon.lib.ResultInfo. SearchSets and SetSearchSets both take the same bool B argument, so a
    /// list read with one B value pairs with a write using that same value.
    /// </summary>
    public interface IClashesTestCustomization
    {
      List<ralveto.Project.Props5.Search.SetRef> SearchSets(bool B);

      SClashesTestRule Rule { get; }
      ClashesTestLevelModel LevelModel { get; }
      ClashesTestGridModels GridModels{ get; }
      SClashesTestClashNaming ClashNaming { get; }
      SClashesTestClashMetadata ClashMetadata { get; }
      SClashesTestIssueAutomation IssueAutomation { get; }
      SClashesTestIssueViewSettings IssueViewSettings { get; }
      ClashesGrouping Grouping { get; }
      List<ClashTestIgnoreRule> IgnoreRules { get; }

      amazon.lib.ResultInfo SetSearchSets(bool B, List<ralveto.Project.Props5.Search.SetRef> lst, bool isFlushChanges = true);

      amazon.lib.ResultInfo SetRuleIsCollideInFirstObject(bool set, bool isFlushChanges = true);
      amazon.lib.ResultInfo SetRuleIsCollideAsFirstObject(bool set, bool isFlushChanges = true);
      amazon.lib.ResultInfo SetRuleTolerance(vim.Vector3 tolerance, bool isFlushChanges = true);
      amazon.lib.ResultInfo SetRuleTestType(TestTypeEnum testType, bool isFlushChanges = true);
      amazon.lib.ResultInfo SetRuleNotCollideInSameModel(bool set, bool isFlushChanges = true);

      amazon.lib.ResultInfo SetRuleNotCollideRooms(bool set, bool isFlushChanges = true);
      amazon.lib.ResultInfo SetRuleNotCollideAreas(bool set, bool isFlushChanges = true);
      amazon.lib.ResultInfo SetRuleNotCollideSpaces(bool set, bool isFlushChanges = true);
      amazon.lib.ResultInfo SetRuleNotCollideZones(bool set, bool isFlushChanges = true);

      amazon.lib.ResultInfo SetLevelModel(ClashesTestLevelModel model, bool isFlushChanges = true);
      amazon.lib.ResultInfo SetGridModels(ClashesTestGridModels models, bool isFlushChanges = true);

      amazon.lib.ResultInfo SetClashNaming(SClashesTestClashNaming clashNaming, bool isFlushChanges = true);
      amazon.lib.ResultInfo SetClashMetadata(SClashesTestClashMetadata clashMetadata, bool isFlushChanges = true);
      amazon.lib.ResultInfo SetIssueAutomation(SClashesTestIssueAutomation issueAutomation, bool isFlushChanges = true);
      amazon.lib.ResultInfo SetIssueViewSettings(SClashesTestIssueViewSettings issueViewSettings, bool isFlushChanges = true);
      amazon.lib.ResultInfo SetGrouping(ClashesGrouping grouping, bool isFlushChanges = true);
      amazon.lib.ResultInfo SetIgnoreRules(List<ClashTestIgnoreRule> listIgnoreRules, bool isFlushChanges = true);
      amazon.lib.ResultInfo SetRuleIgnoreDuplicates(bool set, bool isFlushChanges = true);

      amazon.lib.ResultInfo SetRuleSurfaceFlags(SurfaceType surfaceType, bool isFlushChanges = true);
    }

    /// <summary>
    /// CreateGroup hands the new group back through its out parameter alongside its ResultInfo.
    /// RemoveGroup removes one group and RemoveGroups a list.
    /// </summary>
    public interface IClashesTestResult
    {
      IEnumerable<IClash> Clashes { get; }
      IEnumerable<IClashGroup> Groups { get; }

      amazon.lib.ResultInfo RemoveClashes(List<IClash> list);
      amazon.lib.ResultInfo RemoveGroups(List<IClashGroup> list);
      amazon.lib.ResultInfo RemoveGroup(IClashGroup igroup);
      amazon.lib.ResultInfo CreateGroup(out IClashGroup igroup);

      amazon.lib.ResultInfo FlushChanges();
    }

    public struct RemovedTestsResult
    {
      public amazon.lib.ResultInfo resInfo;
      public List<IClashesTest> Items;
    }
    #endregion test: search folder tree call

    #region test: detect clashes call

    /// <summary>
    /// A group has no Status property of its own. Its status comes from GetClashStatus over clashes
    /// the caller supplies, which is how ClashesUpdateStep chooses between clashing and resolved,
    /// and SetCameraAndBox likewise takes the member clashes.
    /// </summary>
    public interface IClashGroup : IClashBase
    {
      ClashStatus GetClashStatus(IEnumerable<IClash> clashes);
      bool IsManual { get; set; }

      void SetCameraAndBox(IEnumerable<IClash> clashes, ClashesAPI.Camera camera, ClashesAPI.Box box);
    }

    /// <summary>
    /// ClashesUpdateStep treats a clash whose GroupGUID is Guid.Empty as its own single-clash
    /// group. A grouped clash counts only at clash level, and its group is counted through the
    /// group overload, where Status 0 counts as clashing.
    /// </summary>
    public interface IClash : IClashBase
    {
      DateTime FoundAt { get; set; }
      bool IsCollideAsFirstObject { get; set; }

      Guid GroupGUID { get; set; }

      bool IsNew { get; }
      bool IsClashing { get; }

      bool IsApproved {get; set; }
      string ApprovedBy {get;}
      string ApprovedByEmail { get; set; }
      DateTime ApprovedAt { get; set; }

      ClashStatus Status { get; }

      /// <summary>
      /// FirstObject and Geometry each have two overloads taking a bool B and a list, and the
      /// element type of the list (EntityID or ClashV70Item) selects which overload runs.
      /// </summary>
      int FirstObject(bool B, List<ralveto.Project.Props5.EntityID> result);
      int Geometry(bool B, List<ralveto.Project.Props5.EntityID> result);

      List<ralveto.Project.Props5.EntityID> EntityIds(bool B);
      

      int FirstObject(bool B,List<global::SceneBuilder.ClashV70Item> result);
      int Geometry(bool B,List<global::SceneBuilder.ClashV70Item> result);



      /// <summary>
      /// Vector3 here resolves to UnityEngine.Vector3 through the using directive, unlike the
      /// explicitly qualified vim.Vector3 taken by SetRuleTolerance.
      /// </summary>
      Vector3 Center {get;}
      List<Vector3> Contacts {get;}

      string Level { get; set; }
      string Room { get; set; }
      string Zone { get; set; }
      string Area { get; set; }
      string Space { get; set; }
      vim.SGrid ClosestGrid {get; set;}
      List<vim.SGridPair> GridsInProximity {get; set;}

      string SrcA { get; set; }
      string SrcB { get; set; }

      void DebugView();
    }

    public struct SyncPreviewData
    {
      public bool isAutomated;
      public bool hasAdvancedIssueAutomation;


      public long WhenAutomatedNewIssues;
      public long WhenManualNewIssues_ReviewedOnly;
      public long WhenManualNewIssues_All;

      public long issuesToReopen;
      public long issuesToClose;
    }

    #endregion test: detect clashes call

    /// <summary>
    /// Shared by IClash and IClashGroup. ClashesUpdateStep counts a REVIEWED or AutoApproved
    /// ReviewStatus as reviewed only when IssueGUID is Guid.Empty, for clashes and groups alike.
    /// </summary>
    public interface IClashBase
    {
      Guid GUID { get; }
      string Name { get; set; }
      long Number { get; }

      Guid IssueGUID { get; set; }
      vim.Marker.StatusExt PrevIssueStatusExtend { get; set; }
      ClashReviewStatus ReviewStatus { get; set; }
      ClashesAPI.Box Box { get; set; }
      ClashesAPI.Camera Camera { get; set; }
      bool IsUserDefinedView { get; set; }
    }

    /// <summary>
    /// A private page of history entries holding concrete ClashesTest values, with limit, total and
    /// page carrying the paging figures. HistoryTestsResult is the public counterpart and exposes
    /// the tests through IClashesTest.
    /// </summary>
    private struct HistoryTestItemPage
    {
      public int limit;
      public int total;
      public int page;
      public List<HistoryTestItem> list;
    }

    private struct HistoryTestItem
    {
      public ClashesTest Test;
      public string StampSync;
    }

    /// <summary>
    /// Holds the same paging fields as the private page plus the ResultInfo of the call, with the
    /// items as HistoryTestItemResult values.
    /// </summary>
    public struct HistoryTestsResult
    {
      public amazon.lib.ResultInfo resInfo;
      public int limit;
      public int total;
      public int page;
      public List<HistoryTestItemResult> Items;
    }

    /// <summary>
    /// Exposes the test only through IClashesTest, with StampSync carried next to it as text, as in
    /// the private HistoryTestItem.
    /// </summary>
    public struct HistoryTestItemResult
    {
      public IClashesTest Test;
      public string StampSync;
    }
  }
}
