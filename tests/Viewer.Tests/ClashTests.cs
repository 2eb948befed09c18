using System;
using System.Collections.Generic;
using System.IO;
using ClashDetection;
using ClashDetection.IgnoreClashes;
using ClashDetection.ResultsPanel;
using Evvirel.Clashes;
using Xunit;
using static Evvirel.Clashes.ClashesAPI;
using SetRef = ralveto.Project.Props5.Search.SetRef;

namespace Viewer.Tests
{
    /// <summary>
    /// Clash detection through the viewer's own classes, in-process: the clashes API the clash tests
    /// window works on, the results panel's rows when one clash of a group is ignored, a clash made into an
    /// issue's clash item, and the ignore rules as a test keeps them for the scene's run.
    /// </summary>
    public class ClashTests
    {
        [Fact]
        public void ClashTestsOpenOnlyForACloudProject()
        {
            // A project made on this machine: the clashes API refuses it (clash tests live in the cloud), and a
            // test can't be made while no project is open.
            var folder = Path.Combine(Path.GetTempPath(), "clashes-" + Guid.NewGuid().ToString("N"));
            var project = ralveto.Project.OpenRawFolderStorage(folder);
            var api = ClashesAPI.Instance;

            Assert.Equal(amazon.lib.Result.ROModeForbidden, api.OpenProject(project).res);
            Assert.False(api.IsOpen());
            var created = api.CreateTest("Walls x Columns", out var test);
            Assert.Equal(amazon.lib.Result.Canceled, created.res);
            Assert.Null(test);
            Assert.False(api.IsEnableCreateTest());
        }

        [Fact]
        public void IgnoringClashesOfAGroup()
        {
            // Two clashes found together in one group: ignoring one approves it alone and the group still clashes
            // (one clash left); ignoring the other approves the group; taking one back reopens it.
            // the account service the rows name the approving user by (a window the scene loads on demand)
            if (UnityEngine.Object.FindObjectOfType<services.AccountController>(true) == null)
                new UnityEngine.GameObject("AccountController").AddComponent<services.AccountController>();
            var clashA = new Clash(new SClash { GUID = Guid.NewGuid(), Name = "Wall x Column", Number = 2 }) { IsClashing = true };
            var clashB = new Clash(new SClash { GUID = Guid.NewGuid(), Name = "Wall x Beam", Number = 3 }) { IsClashing = true };
            var groupData = new Group(new SGroup { GUID = Guid.NewGuid() });
            var group = ClashDetectionGroupDataWrapper.Spawn();
            group.SetClashGroup(groupData, default);
            var rowA = ClashDetectionDataWrapper.Spawn();
            rowA.SetClash(clashA, default);
            var rowB = ClashDetectionDataWrapper.Spawn();
            rowB.SetClash(clashB, default);
            group.AddChild(rowA);
            group.AddChild(rowB);
            group.RecalculateReviewState();
            Assert.Equal(eClashState.Clashing, group.ClashingState);
            Assert.Equal(2, group.ClashesCount);
            Assert.Equal(groupData.GUID, clashA.GroupGUID);

            rowA.SetIsIgnored(true);
            group.RecalculateReviewState();
            Assert.True(clashA.IsApproved);
            Assert.False(clashB.IsApproved);
            Assert.Equal(eClashState.Approved, rowA.ClashingState);
            Assert.Equal(eClashState.Clashing, group.ClashingState);
            Assert.Equal(1, group.ClashesCount);
            Assert.Equal(ClashReviewStatus.NOT_REVIEWED, groupData.ReviewStatus);

            rowB.SetIsIgnored(true);
            group.RecalculateReviewState();
            Assert.Equal(eClashState.Approved, group.ClashingState);
            Assert.Equal(ClashReviewStatus.APPROVED, groupData.ReviewStatus);

            rowA.SetIsIgnored(false);
            group.RecalculateReviewState();
            Assert.False(clashA.IsApproved);
            Assert.Equal(eClashState.Clashing, group.ClashingState);
            Assert.Equal(ClashReviewStatus.NOT_REVIEWED, groupData.ReviewStatus);
        }

        [Fact]
        public void AClashBecomesAnIssuesClashItem()
        {
            // The issue made from a clash carries its number in its name, its objects, centre and where it is;
            // of its state only first-object, clashing and approved go with it (not its review status or "new").
            var clash = new Clash(new SClash
            {
                GUID = Guid.NewGuid(), Name = "Duct x Beam", Number = 42, Level = "Level 2",
                sceneBindUniqueIdA = 7, geometryA_evvirel_id = 11, sceneBindUniqueIdB = 8, geometryB_evvirel_id = 12,
                Center = new SCenter { Abs = new vim.Vector3d(1, 2, 3) }
            });
            clash.IsClashing = true;
            clash.IsNew = true;
            clash.ReviewStatus = ClashReviewStatus.REVIEWED;

            var item = clash.NewRClashItem(true);
            Assert.Equal("Duct x Beam [42]", item.Name);
            Assert.Equal("Duct x Beam", clash.NewRClashItem(false).Name);
            Assert.Equal(42, item.Number);
            Assert.Equal(1L << 3, item.state);
            Assert.Equal(7UL, item.sceneBindUniqueIdA);
            Assert.Equal(12UL, item.geometryB_evvirel_id);
            Assert.Equal(3, item.center.Abs.z);
            Assert.Equal("Level 2", item.Level);
        }

        [Fact]
        public void IgnoreRulesAsTheSceneReadsThem()
        {
            // The ignore clashes popup's data: sets ignored on both sides, as A only, as B only (rule types 0, 1,
            // 2 that the scene's run excludes), no rule for an empty side, then a same-set rule (type 4).
            var walls = new SetRef(Guid.NewGuid(), new List<string> { "Walls" });
            var doors = new SetRef(Guid.NewGuid(), new List<string> { "Doors" });
            var rule = new SClashesTestRule { NotCollideInSameModel = true, IgnoreDublicates = true };
            var data = new IgnoreClashesData(rule);
            Assert.True(data.IgnoreBothObjectsInSameModel);
            Assert.True(data.IgnoreDuplicates);
            Assert.False(data.IgnoreRooms);
            data.BothObjectsSets.Add(walls);
            data.ObjectsBSets.Add(doors);
            data.Rules.Add(new IgnoreClashesRuleData { Type = eRuleType.SameSet, SearchSets = new[] { doors } });

            var rules = data.BuildIgnoreRules();
            Assert.Equal(3, rules.Count);
            Assert.Equal(0, rules[0].RuleType);
            Assert.Same(walls, rules[0].SearchSets[0]);
            Assert.Equal(2, rules[1].RuleType);
            Assert.Same(doors, rules[1].SearchSets[0]);
            Assert.Equal(ClashTestIgnoreRule.eType.SameSet, rules[2].RuleType);
            Assert.Same(doors, rules[2].SearchSets[0]);
        }

        [Fact]
        public void AFreshRuleTypePickerTakesEqual()
        {
            // The date filter's custom rule type picker, as a rule is shown in it: a fresh one has no type picked, so
            // Equal (the first type) is a change and its label shows the Equal button's caption.
            void Set(object owner, string name, object value) =>
                owner.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(owner, value);
            var caption = new UnityEngine.GameObject("Caption").AddComponent<ZText>();
            caption.text = "Equal";
            var button = new UnityEngine.GameObject("Equal").AddComponent<SmartHoverTextButton>();
            Set(button, "label", caption);
            var go = new UnityEngine.GameObject("CustomRuleTypeDropdown");
            go.SetActive(false);
            var picker = go.AddComponent<CustomRuleTypeDropdown>();
            var label = new UnityEngine.GameObject("Label").AddComponent<ZText>();
            Set(picker, "expandBtnLabel", label);
            Set(picker, "elements", new List<CustomRuleTypeDropdown.Data> { new CustomRuleTypeDropdown.Data { ruleType = CustomRuleType.Equal, button = button } });
            go.SetActive(true);

            Assert.Equal(CustomRuleType.NONE, picker.Value);
            Assert.True(picker.SetValue(CustomRuleType.Equal));
            Assert.Equal(CustomRuleType.Equal, picker.Value);
            Assert.Equal("Equal", label.text);
        }
    }

    /// <summary>
    /// A clash issue's clash selected in the scene as the issues panel selects it (ClashHelper, then the tree model's
    /// SetIsSelectedClashAsync), in-process on the viewer started in this process (StartedViewer), on the export core's
    /// walls project opened as at start (as TreeTests opens it).
    /// </summary>
    [Collection("StartedViewer")]
    public class ClashIssueSelectionTests
    {
        readonly StartedViewer viewer;

        public ClashIssueSelectionTests(StartedViewer viewer) => this.viewer = viewer;

        // The issue made from a clash (its clash item as AClashBecomesAnIssuesClashItem makes it) selected twice: each
        // selection ends and leaves the tree model free, so the next one runs (a tree operation waits for the one before;
        // on the viewer's main thread one left busy would hang the viewer, so here each runs on a worker, waited for).
        [Fact]
        public void SelectingAClashIssueTwiceEndsBothSelections()
        {
            bool consolidated = config.StartupSettings.IsBinaryConsolidated, readOnly = LoadedProject.LoadedProjectIsReadOnly;
            var folder = "clash-issue-" + Guid.NewGuid().ToString("N");
            StartedViewer.Open(folder, ViewerProject.Create(viewer.Home, folder, processed: true));
            try
            {
                var clash = new Clash(new SClash { GUID = Guid.NewGuid(), Name = "Duct x Beam", Number = 42, sceneBindUniqueIdA = 7, geometryA_evvirel_id = 11, sceneBindUniqueIdB = 8, geometryB_evvirel_id = 12 }) { IsClashing = true };
                var marker = new vim.Marker(new vim.Marker.NewArgs { title = "Duct x Beam [42]" });
                marker.rclash = new vim.Marker.RClash(new vim.SMarker.RClash { Name = "Duct x Beam [42]", Number = 42, GUID = Guid.NewGuid(), items = new List<vim.SMarker.RClashItem> { clash.NewRClashItem(true) } });
                for (int i = 1; i <= 2; i++)
                {
                    var select = System.Threading.Tasks.Task.Run(() => ClashHelper.GetClashIsolationOperationButChangeSelection(marker, null, ClashSettings.Visual.AS_IS));
                    Assert.True(select.Wait(TimeSpan.FromSeconds(60)), $"selection {i} of the clash issue never ended: the tree model stayed busy");
                    Assert.Equal(amazon.lib.Result.Ok, select.Result.Item1);
                }
                Assert.False(SceneBuilder.Instance.TreeModel.IsBusy, "the tree model is still busy after the clash selection");
            }
            finally
            {
                // the close cancels the tree model's request and waits for it: a request never ended would hang it
                if (!SceneBuilder.Instance.TreeModel.IsBusy)
                    LoadedProject.Close(true);
                LoadedProject.LoadedProjectIsReadOnly = readOnly;
                config.StartupSettings.IsBinaryConsolidated = consolidated;
                config.StartupSettings.AfterLoadingSceneMode = config.StartupSettings.AfterLoadingSceneModeEnum.None;
            }
        }

        // The sync preview popup's OK whose callback opens the popup again (the preview of a following sync): the popup
        // stays shown for it, and its OK then answers the new callback.
        [Fact]
        public void ASyncPreviewReopenedFromItsOkStaysShown()
        {
            var popup = aux.Singleton<ClashTestsSyncPreviewPopup>.Instance;
            var view = (ClashTestsSyncPreviewPopupView)StartedViewer.Field(popup, "view");
            var answers = new List<string>();
            popup.Open(new List<SyncPreviewData>(), first =>
            {
                answers.Add("first " + first.userResponse);
                popup.Open(new List<SyncPreviewData>(), second => answers.Add("second " + second.userResponse));
            });
            view.ButtonOk.onClick.Invoke();
            Assert.True(popup.IsActive, "the preview opened from the OK's callback is hidden");
            view.ButtonOk.onClick.Invoke();
            Assert.Equal(new[] { "first True", "second True" }, answers);
            Assert.False(popup.IsActive);
        }

        [Fact]
        public void StampNoneOfKeepsAClashWithoutAStamp()
        {
            // The results panel's filters (on the started viewer: they read its stamps and trackers) with one stamp
            // picked: a clash linked to no stamp matches none of the picked stamps, so NoneOf keeps it shown while Any
            // hides it.
            var row = ClashDetectionDataWrapper.Spawn();
            row.SetClash(new Clash(new SClash { GUID = Guid.NewGuid(), Name = "Wall x Pipe", Number = 5 }) { IsClashing = true }, default);
            var filters = new FiltersCore();
            filters.StampFilter.SetSelection(new[] { new StampCoreFilterData { abbr = "RFI" } }, true);
            filters.StampFilter.SetMode(ListFilterMode.NoneOf);
            filters.ProcessFilter(System.Threading.CancellationToken.None, new List<ClashBase> { row }).Wait();
            Assert.False(row.IsFiltered);
            filters.StampFilter.SetMode(ListFilterMode.Any);
            filters.ProcessFilter(System.Threading.CancellationToken.None, new List<ClashBase> { row }).Wait();
            Assert.True(row.IsFiltered);
        }
    }
}
