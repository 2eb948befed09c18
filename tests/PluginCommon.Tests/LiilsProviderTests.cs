/*
 * Builds selection storage items from a switchback link with ProviderFactory, used through the
 * shared factory interface, and sends them through SelectionStorageItemsLIILS serialization. For a
 * model link, each item takes the link's scene, CAD and instance part ids plus the element's
 * authoring tool id, with entity_id left at 0. For a positioning link, only the authoring tool id
 * is filled.
 */
using System.Collections.Generic;
using Evvirel.LIILS;
using Evvirel.LIILS.BENTLEY;
using vim;
using Xunit;

namespace PluginCommon.Tests
{
    /// <summary>
    /// A plug-in turns the selected elements into selection ids through its LIILS provider factory
    /// (the shared interfaces), and sends them serialized; the ids name the scene of the switchback
    /// link only when the link is a model link.
    /// </summary>
    public class LiilsProviderTests
    {
        [Fact]
        public void ProviderGivesTheLinkedSceneIdsForEachSelectedElement()
        {
            var link = new SwitchbackLink
            {
                Type = SwitchbackLink.LinkType.Model,
                LIIL = new SearchProto.SelectionStorageItemLIIL { sceneBindUniqueId = 77001, cad_id = 12, instance_cad_part_id = 3, entity_id = 999 },
            };
            // Used through the interface, with SwitchbackLinkData as the context and the element
            // id string as the key.
            ISelectionStorageItemLIILSProviderFactory<SwitchbackLinkData, string> factory = new ProviderFactory();
            var context = new SwitchbackLinkData(link, "Tower");

            var items = new List<SearchProto.SelectionStorageItemLIILS>();
            foreach (var id in new[] { "1201", "1202" })
                items.Add(factory.From(context, id).Get());
            var sent = SearchProto.SelectionStorageItemsLIILS.SerializeToBytes(new SearchProto.SelectionStorageItemsLIILS { items = items });
            // Round trip through bytes; the list keeps its order, so got[0] is the item for 1201.
            var got = SearchProto.SelectionStorageItemsLIILS.Deserialize(sent).items;

            Assert.Equal(2, got.Count);
            Assert.Equal("1201", got[0].authoring_tool_id);
            Assert.Equal("1202", got[1].authoring_tool_id);
            Assert.All(got, item =>
            {
                Assert.Equal(77001, item.sceneBindUniqueId);
                Assert.Equal(12, item.cad_id);
                Assert.Equal(3, item.instance_cad_part_id);
                // The link's entity_id of 999 is not carried over; each item's entity_id stays 0.
                Assert.Equal(0, item.entity_id);
            });
        }

        [Fact]
        public void PositioningLinkGivesOnlyTheElementId()
        {
            var link = new SwitchbackLink
            {
                Type = SwitchbackLink.LinkType.Positioning,
                Positioning = 2,
                LIIL = new SearchProto.SelectionStorageItemLIIL { sceneBindUniqueId = 77001, cad_id = 12 },
            };

            // Same scene and CAD ids in the LIIL as the model test, but with Type Positioning and
            // Positioning 2.
            var item = new ProviderFactory().From(new SwitchbackLinkData(link, "Tower"), "1201").Get();

            Assert.Equal("1201", item.authoring_tool_id);
            Assert.Equal(0, item.sceneBindUniqueId);
            // Both are 0, the default, even though the link's LIIL holds 77001 and 12.
            Assert.Equal(0, item.cad_id);
        }
    }
}
