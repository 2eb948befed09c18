using System;
using System.IO;
using Amazon.Runtime;
using Amazon.S3.Model;
using Xunit;

namespace Amazon.Tests
{
    /// <summary>
    /// A project whose storage is a local folder: objects are files under that folder.
    /// </summary>
    public class LocalStorageClientTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "amazon-tests-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
        }

        [Fact]
        public void PutGetAndPresignAFile()
        {
            using (var client = new S3Sharp.LocalClient(dir))
            {
                client.PutObject(new PutObjectRequest { BucketName = "vimprojects", Key = "b-1/.files/scene.bin", ContentBody = "scene" });
                Assert.Equal("scene", File.ReadAllText(Path.Combine(dir, "b-1", ".files", "scene.bin")));

                using (var response = client.GetObject(new GetObjectRequest { BucketName = "vimprojects", Key = "b-1/.files/scene.bin" }))
                using (var reader = new StreamReader(response.ResponseStream))
                    Assert.Equal("scene", reader.ReadToEnd());

                var url = ((Amazon.S3.IAmazonS3)client).GetPreSignedURL(new GetPreSignedUrlRequest { BucketName = "vimprojects", Key = "b-1/.files/scene.bin", Expires = DateTime.UtcNow.AddMinutes(5) });
                Assert.StartsWith("file://", url);
                Assert.Equal(Path.Combine(dir, "b-1", ".files", "scene.bin"), new Uri(url).LocalPath);

                client.DeleteObject(new DeleteObjectRequest { BucketName = "vimprojects", Key = "b-1/.files/scene.bin" });
                Assert.False(File.Exists(Path.Combine(dir, "b-1", ".files", "scene.bin")));
            }
        }

        [Fact]
        public void CancelFlagIsKeptPerClientConfig()
        {
            var a = new Amazon.S3.AmazonS3Config();
            var b = new Amazon.S3.AmazonS3Config();
            a.Canceled = true;
            Assert.True(a.Canceled);
            Assert.False(b.Canceled);
            S3Sharp.AWSSDKUtils.ResetDispatcher();
            Assert.False(a.Canceled);
        }
    }
}
