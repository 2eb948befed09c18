using System;
using System.Collections.Generic;
using Evvirel.Clashes;
using Xunit;
using Cond = ralveto.Project.Props5.Search.PropertyCondition;

namespace Core.Tests
{
    // A clash test's customization and header as the viewer's clash API keeps them in its local cache and
    // sends them to the cloud: SClashesTestCustomization / SClashesTest bytes written and read back.
    public class ClashTestSettingsTests
    {
        [Fact]
        public void Customization_KeepsRuleAndGroupingThroughItsBytes()
        {
            var s = new SClashesTestCustomization
            {
                GUID = Guid.NewGuid(),
                Rule = new SClashesTestRule { TestType = 4, IsCollideAsFirstObject = true, Tolerance = new vim.Vector3 { x = 0.5f, y = 1.25f, z = 0.5f }, SurfaceType = SurfaceType.BottomToTop },
                Grouping = new SClashesTestGrouping
                {
                    Items = new List<SClashesTestGrouping.Item>
                    {
                        new SClashesTestGrouping.Item { Type = (int)SClashesTestGrouping.TypeEnum.Selection, Selection = new SGroupingBySelection { Select = SGroupingSelection.IntersectedGeometry } },
                        new SClashesTestGrouping.Item { Type = (int)SClashesTestGrouping.TypeEnum.ChainedProximity, ChainedProximity = new SGroupingByChainedProximity { Distance = 3.5f, MaxChainLength = 40f } },
                        new SClashesTestGrouping.Item { Type = (int)SClashesTestGrouping.TypeEnum.Property, Property = new SGroupingByProperty { Select = SGroupingSelection.AllGeometry,
                            Condition = new Cond(0, new Cond.NameType("Dim", "Dimensions"), new Cond.NameType("H", "Height"), new Cond.DataType(Cond.DataType.TypeEnum.Long, null), Cond.TestEnum.prop) } },
                        new SClashesTestGrouping.Item { Type = (int)SClashesTestGrouping.TypeEnum.Level },
                    },
                    NameFormat = new List<SClashesNameFormatItem> { new SClashesNameFormatItem { Key = SClashesNameFormatItem.TypeEnum.Caption, Text = " vs " } },
                },
            };

            var r = SClashesTestCustomization.Deserialize(SClashesTestCustomization.SerializeToBytes(s));

            Assert.Equal(4, r.Rule.TestType);
            Assert.True(r.Rule.IsCollideAsFirstObject);
            Assert.Equal(1.25f, r.Rule.Tolerance.y);
            Assert.Equal(SurfaceType.BottomToTop, r.Rule.SurfaceType);
            Assert.Equal(new[] { 1, 3, 4, 6 }, r.Grouping.Items.ConvertAll(i => i.Type));
            Assert.Equal(SGroupingSelection.IntersectedGeometry, r.Grouping.Items[0].Selection.Select);
            Assert.Equal(3.5f, r.Grouping.Items[1].ChainedProximity.Distance);
            Assert.Equal(40f, r.Grouping.Items[1].ChainedProximity.MaxChainLength);
            Assert.Equal(SGroupingSelection.AllGeometry, r.Grouping.Items[2].Property.Select);
            Assert.Equal("Height", r.Grouping.Items[2].Property.Condition.GetAttrib().display_name);
            Assert.Equal(" vs ", r.Grouping.NameFormat[0].Text);
        }

        [Fact]
        public void TestHeader_KeepsLockTagsAndMembersThroughItsBytes()
        {
            var t = new SClashesTest
            {
                GUID = Guid.NewGuid(),
                Name = "MEP vs Structure",
                IsPublic = true,
                IsLock = true,
                LockAuthor = "a@b.c",
                LockDateTime = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc),
                Tags = new List<string> { "mep", "level 2" },
                Editors = new List<SClashesTestEditor> { new SClashesTestEditor { Email = "x@y.z", Permission = (int)SClashesTestEditor.PermissionEnum.Edit } },
                local_rev_id = 7,
            };

            var r = SClashesTest.Deserialize(SClashesTest.SerializeToBytes(t));

            Assert.Equal(t.GUID, r.GUID);
            Assert.Equal(Guid.Empty, r.LastITSyncedResultState_GUID);
            Assert.Equal("MEP vs Structure", r.Name);
            Assert.True(r.IsPublic && r.IsLock && !r.IsMyLock);
            Assert.Equal(t.LockDateTime, r.LockDateTime);
            Assert.Equal(t.Tags, r.Tags);
            Assert.True(SClashesTestEditor.IsEquals(t.Editors, r.Editors, false));
            Assert.Equal(7, r.local_rev_id);
        }

        [Fact]
        public void ExportedTestsFile_KeepsEachTestWithItsRevisionAndCustomization()
        {
            var file = new SClashesTestsFile { Ident = "RClashTests", VersionMajor = 1 };
            for (int i = 0; i < 2; i++)
            {
                var test = new SClashesTest { GUID = Guid.NewGuid(), Name = "test " + i, Tags = new List<string> { "t" + i } };
                var custom = new SClashesTestCustomization { GUID = Guid.NewGuid(), Rule = new SClashesTestRule { TestType = i } };
                file.Tests.Add(test);
                file.Revisions.Add(new SClashesTestRevision { Test_GUID = test.GUID, GUID = Guid.NewGuid(), Customization_GUID = custom.GUID });
                file.Customizations.Add(custom);
            }

            var ms = new System.IO.MemoryStream();
            SClashesTestsFile.Serialize(ms, file);
            ms.Position = 0;
            var r = SClashesTestsFile.Deserialize(ms);

            Assert.Equal("RClashTests", r.Ident);
            Assert.Equal(1, r.VersionMajor);
            Assert.Equal(0, r.VersionMinor);
            Assert.Equal(2, r.Tests.Count);
            var second = r.Tests[1];
            var rev = r.Revisions.Find(x => x.Test_GUID == second.GUID);
            var custom2 = r.Customizations.Find(x => x.GUID == rev.Customization_GUID);
            Assert.Equal("test 1", second.Name);
            Assert.Equal(new List<string> { "t1" }, second.Tags);
            Assert.Equal(1, custom2.Rule.TestType);
        }

        [Fact]
        public void EditorLists_CompareByMemberAndPermission()
        {
            var a = new List<SClashesTestEditor> { new SClashesTestEditor { Email = "A@x.com", Permission = 0 }, new SClashesTestEditor { Email = "b@x.com", Permission = 1 } };
            var reordered = new List<SClashesTestEditor> { a[1], new SClashesTestEditor { Email = "a@X.com", Permission = 0 } };
            var otherRole = new List<SClashesTestEditor> { a[0], new SClashesTestEditor { Email = "b@x.com", Permission = 2 } };

            Assert.True(SClashesTestEditor.IsEquals(a, reordered, true));
            Assert.False(SClashesTestEditor.IsEquals(a, reordered, false));
            Assert.False(SClashesTestEditor.IsEquals(a, otherRole, true));
            Assert.True(SClashesTestEditor.IsEquals(null, new List<SClashesTestEditor>(), false));
        }
    }
}
