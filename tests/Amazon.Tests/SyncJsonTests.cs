using System.Collections.Generic;
using amazon.lib;
using LitJson;
using ralveto.db;
using Xunit;

namespace Amazon.Tests
{
    /// <summary>
    /// Project rows travel to the server and back as JSON, tied by uuids; locations as base64.
    /// </summary>
    public class SyncJsonTests
    {
        [Fact]
        public void ContentRowRoundTripsThroughTheServerForm()
        {
            var row = new Content { content_type = (ContentType)3 };
            var sent = new List<ContentJsonTo> { new ContentJsonTo(row, "c-1", new byte[] { 9, 8, 7 }) };
            var json = JsonMapper.ToJson(sent);

            // the server answers with the same rows and the revision they belong to
            var data = JsonMapper.ToObject(json);
            data[0]["revision_uuid"] = "r-1";
            var back = JsonMapper.ToObject<List<ContentJson>>(data.ToJson());

            string uuid;
            byte[] location;
            var content = back[0].get(out uuid, out location);
            Assert.Equal("c-1", uuid);
            Assert.Equal(new byte[] { 9, 8, 7 }, location);
            Assert.Equal((ContentType)3, content.content_type);
            Assert.Equal("r-1", back[0].revision_uuid);
        }

        [Fact]
        public void DocumentPartKeepsItsDocumentUuid()
        {
            var part = new DocumentPart { uuid = "p-1", external_uuid = "x", type = (DocumentPartType)2 };
            var json = JsonMapper.ToJson(new DocumentPartJsonTo(part, "d-1"));
            var back = JsonMapper.ToObject<DocumentPartJson>(json);
            Assert.Equal("d-1", back.document_uuid);
            Assert.Equal("p-1", back.get().uuid);
            Assert.Equal((DocumentPartType)2, back.get().type);
        }

        [Fact]
        public void RevisionDateIsRead()
        {
            var rev = JsonMapper.ToObject<ProjectRevJson>("{\"uuid\":\"r-2\",\"number\":4,\"author\":\"ann\",\"created\":\"2024-05-06T07:08:09Z\"}").get();
            Assert.Equal(4, rev.number);
            Assert.Equal(2024, rev.created.Year);
            Assert.Equal(7, rev.created.Hour);
        }
    }
}
