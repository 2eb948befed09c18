/*
 * Checks search sets in two ways. A set built from one property condition survives a round trip
 * through SerSelectionSet and still finds the same items in the host document. A pair of sets
 * passed to ClashSearchSetParser.RunTest produces one clash test whose results are grouped in a
 * folder. Clash Detective is changed on the UI thread through host.OnUiThread. The test it makes
 * is removed again in a finally block, so later tests in the collection see the original clash
 * data.
 */
extern alias navis;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using navis::Evvirel;
using Node = navis::Evvirel.Node;
using Xunit;

namespace Navisworks.Tests
{
    /// <summary>Search sets: stored and read back (SerSelectionSet), and intersected by clash tests (ClashSearchSetParser).</summary>
    [Collection("Navisworks")]
    public class NavisworksSearchSetTests
    {
        readonly NavisworksHost host;
        public NavisworksSearchSetTests(NavisworksHost host) { this.host = host; }

        /// <summary>
        /// Builds a set whose search covers the whole model (SelectAll) and matches items whose
        /// named property in the given category equals the value, parsed as a display string.
        /// </summary>
        static SelectionSet SetOf(string name, string category, string property, string value)
        {
            var search = new Search();
            search.Selection.SelectAll();
            search.SearchConditions.Add(SearchCondition.HasPropertyByName(category, property).EqualValue(VariantData.FromDisplayString(value)));
            return new SelectionSet(search) { DisplayName = name };
        }

        [Fact]
        public void StoredSearchSetFindsTheSameItems()
        {
            var set = SetOf("Concrete", "LcOaExMaterial", "LcOaMaterialName", "Concrete");
            // Round trip: Create, serialize to bytes, deserialize, then rebuild a SelectionSet
            // from what was read.
            var read = SerSelectionSet.Deserialize(SerSelectionSet.SerializeToBytes(SerSelectionSet.Create(set))).ToSelectionSet();
            Assert.Equal("Concrete", read.DisplayName);
            // The search scope is set to the whole document before FindAll runs.
            read.Search.Selection.SelectAll();
            // Only the column carries the Concrete material name, so the result is exactly that
            // one item.
            Assert.Equal(new[] { host.Column }, read.Search.FindAll(host.Doc, false));
        }

        [Fact]
        public void IntersectingSearchSetsRunsAGroupedClashTest()
        {
            var walls = SetOf("Walls", "LcRevitData_Element", "LcRevitPropertyElementCategory", "Walls");
            var concrete = SetOf("Concrete", "LcOaExMaterial", "LcOaMaterialName", "Concrete");
            // Each pair is a left set with its list of right sets; this single tree yields the one
            // test named "Walls vs Concrete".
            var trees = new List<KeyValuePair<Node, List<Node>>>
            {
                new KeyValuePair<Node, List<Node>>(new Node("Walls", "1") { Set = walls }, new List<Node> { new Node("Concrete", "2") { Set = concrete } })
            };
            // TestsData is taken before the run, so the cleanup reaches the same clash data even
            // when an assertion fails.
            var clash = host.Doc.GetClash().TestsData;
            host.OnUiThread(() => ClashSearchSetParser.RunTest(trees));
            try
            {
                var test = clash.Tests.OfType<ClashTest>().Single(t => t.DisplayName == "Walls vs Concrete");
                // the new results are filed in a folder named after the test
                var folder = Assert.IsType<ClashResultGroup>(Assert.Single(test.Children));
                Assert.Equal("Walls vs Concrete", folder.DisplayName);
                var result = Assert.IsType<ClashResult>(Assert.Single(folder.Children));
                // Order matters: the left set's item is Item1 and the right set's item is Item2.
                Assert.Equal(new[] { host.Wall, host.Column }, new[] { result.Item1, result.Item2 });
            }
            finally
            {
                // Runs whether or not the assertions passed, so the shared document keeps no extra
                // clash test.
                host.OnUiThread(() => ClashSearchSetParser.RemoveIfExist(clash, "Walls vs Concrete"));
            }
        }
    }
}
