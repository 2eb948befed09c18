/*
 * Exercises the full-text index that FtsConnectionFactory opens on a temporary file. It indexes
 * documents, searches by content, replaces a document by its key, removes by key and lists
 * fingerprints. It also checks that a file which is not a valid index gets recreated instead of
 * failing.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using FTS.Core;
using Xunit;

namespace Core.Tests
{
    public class FtsTests
    {
        /// <summary>
        /// A minimal IFtsDocument: Uuid is the key, Fingerprint is returned by
        /// GetAllFingerprintsAsync, and Content is UTF-8 text.
        /// </summary>
        class Doc : IFtsDocument
        {
            public string Uuid { get; set; }
            public long Fingerprint { get; set; }
            public int Category { get; set; }
            public byte[] Content { get; set; }
        }

        static Doc MakeDoc(string uuid, long fingerprint, string text)
        {
            return new Doc { Uuid = uuid, Fingerprint = fingerprint, Category = 1, Content = Encoding.UTF8.GetBytes(text) };
        }

        /// <summary>
        /// Each call gives a unique .db path in the temp folder, so indexes never share a file.
        /// </summary>
        static string NewDbPath()
        {
            return Path.Combine(Path.GetTempPath(), "fts_" + Guid.NewGuid().ToString("N") + ".db");
        }

        [Fact]
        public void IndexFindUpdateRemoveAndListFingerprints()
        {
            var fts = FtsConnectionFactory.Create(NewDbPath());
            fts.AddOrUpdateAsync(new IFtsDocument[] { MakeDoc("a", 1, "Café wall"), MakeDoc("b", 2, "steel beam") }).Wait();

            // Both "cafe" and "Café" find "Café wall", so matching ignores accents and letter
            // case.
            Assert.Equal(new[] { "a" }, fts.GetKeysByContentAsync("cafe").Result.ToArray());
            Assert.Equal(new[] { "a" }, fts.GetKeysByContentAsync("Café").Result.ToArray());

            // A second add of the same key replaces its content and fingerprint.
            fts.AddOrUpdateAsync(MakeDoc("a", 3, "concrete slab")).Wait();
            Assert.Empty(fts.GetKeysByContentAsync("wall").Result);
            Assert.Equal(new[] { "a" }, fts.GetKeysByContentAsync("slab").Result.ToArray());

            // Removing "b" leaves "a" as the single fingerprint, carrying 3 from its replacement
            // rather than the original 1.
            fts.RemoveByKeyAsync("b").Wait();
            Assert.Empty(fts.GetKeysByContentAsync("beam").Result);

            var prints = fts.GetAllFingerprintsAsync().Result.ToList();
            Assert.Equal("a", Assert.Single(prints).Uuid);
            Assert.Equal(3, prints[0].Fingerprint);
        }

        [Fact]
        public void CorruptIndexFileIsRecreated()
        {
            var path = NewDbPath();
            // 4096 bytes of 'x' make a file that exists but is no index. Create has to replace it
            // rather than throw.
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes(new string('x', 4096)));

            var fts = FtsConnectionFactory.Create(path);
            fts.AddOrUpdateAsync(MakeDoc("k", 5, "door")).Wait();

            Assert.Equal(new[] { "k" }, fts.GetKeysByContentAsync("door").Result.ToArray());
        }
    }
}
