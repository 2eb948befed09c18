using amazon.lib;
using Xunit;

namespace Amazon.Tests
{
    /// <summary>
    /// Answers of the document service (JSON:API documents), parsed and cached as text.
    /// </summary>
    public class ForgeAnswerTests
    {
        const string Contents = @"{
  ""data"": [
    { ""type"": ""folders"", ""id"": ""f-2"", ""attributes"": { ""name"": ""Plans"", ""displayName"": ""Plans"", ""hidden"": false },
      ""relationships"": { ""parent"": { ""data"": { ""type"": ""folders"", ""id"": ""f-1"" } } } },
    { ""type"": ""items"", ""id"": ""i-1"", ""attributes"": { ""displayName"": ""Tower.rvt"", ""hidden"": false },
      ""relationships"": { ""tip"": { ""data"": { ""type"": ""versions"", ""id"": ""v-3"" } } } },
    { ""type"": ""items"", ""id"": ""i-2"", ""attributes"": { ""displayName"": ""Old.rvt"", ""hidden"": true } }
  ],
  ""included"": [
    { ""type"": ""versions"", ""id"": ""v-3"", ""attributes"": { ""name"": ""Tower.rvt"", ""versionNumber"": 3, ""storageSize"": 1048576 },
      ""relationships"": { ""item"": { ""data"": { ""id"": ""i-1"" } }, ""storage"": { ""data"": { ""id"": ""urn:adsk.objects:os.object:wip.dm.prod/abc.rvt"" } } } }
  ],
  ""links"": { ""self"": { ""href"": ""x"" } }
}";

        [Fact]
        public void FolderContentsGiveFoldersItemsAndTipVersions()
        {
            var contents = new Forge.AnswerFolderContents(Contents, false);
            Assert.Single(contents.folders);
            Assert.Equal("f-1", contents.folders[0].parent_folder_id);
            Assert.Single(contents.items);            // the hidden item is left out
            var item = contents.items[0];
            Assert.Equal("Tower.rvt", item.displayName);
            Assert.Equal("v-3", item.version.id);
            Assert.Equal(3, item.version.versionNumber);
            Assert.Equal(1048576L, item.version.storageSize);
            Assert.Equal("i-1", item.version.item_id);
            Assert.Null(contents.json["links"]["next"]);  // last page
        }

        [Fact]
        public void CachedBodyReadsBackTheSame()
        {
            var contents = new Forge.AnswerFolderContents(Contents, true);
            var again = new Forge.AnswerFolderContents(contents.ToJson(), true);
            Assert.Equal(2, again.items.Count);
            Assert.Equal("v-3", again.items[0].version.id);
        }

        [Fact]
        public void PagesAppend()
        {
            var first = new Forge.AnswerFolderContents(Contents, false);
            first.Append(new Forge.AnswerFolderContents(Contents, false));
            Assert.Equal(2, first.items.Count);
            Assert.Equal(2, first.folders.Count);
        }

        [Fact]
        public void HubsAndItemInfo()
        {
            var hubs = new Forge.AnswerHubs(@"{""data"":[{""type"":""hubs"",""id"":""b.1"",""attributes"":{""name"":""Daltalia"",""region"":""US""}}]}");
            Assert.Equal("Daltalia", hubs.hubs[0].name);
            var info = new Forge.AnswerItemInfo(@"{""data"":{""type"":""items"",""id"":""i-1"",""attributes"":{""displayName"":""A.dwg""},""relationships"":{""tip"":{""data"":{""id"":""v-1""}}}},""included"":[{""type"":""versions"",""id"":""v-1"",""attributes"":{""storageSize"":10}}]}");
            Assert.Equal("A.dwg", info.item.displayName);
            Assert.Equal(10L, info.item.version.storageSize);
        }
    }
}
