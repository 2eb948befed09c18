using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;

namespace S3Sharp {
	/// <summary>
	/// An S3 client over a local storage folder: the object "Key" of any bucket is the file
	/// {destDir}/{Key}, and a pre-signed URL is that file's file:// URL. Used when a project's
	/// storage is a local (or network) folder instead of the cloud.
	/// </summary>
	public class LocalClient : AmazonS3Client, IAmazonS3 {
		readonly string destDir;

		public LocalClient(string destDir)
			: base(new AnonymousAWSCredentials(), new AmazonS3Config { ServiceURL = "http://127.0.0.1/", ForcePathStyle = true }) {
			this.destDir = destDir;
		}

		public string PathOf(string key) {
			return Path.Combine(destDir, key.Replace('/', Path.DirectorySeparatorChar));
		}

		public new string GetPreSignedURL(GetPreSignedUrlRequest request) {
			return new Uri(PathOf(request.Key)).AbsoluteUri;
		}

		public override PutObjectResponse PutObject(PutObjectRequest request) {
			string path = PathOf(request.Key);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			string tmp = path + ".part";
			using (var output = File.Create(tmp)) {
				if (request.InputStream != null) {
					request.InputStream.CopyTo(output);
				} else if (!string.IsNullOrEmpty(request.FilePath)) {
					using (var input = File.OpenRead(request.FilePath))
						input.CopyTo(output);
				}
			}
			if (File.Exists(path))
				File.Delete(path);
			File.Move(tmp, path);
			return new PutObjectResponse { HttpStatusCode = HttpStatusCode.OK };
		}

		public override Task<PutObjectResponse> PutObjectAsync(PutObjectRequest request, CancellationToken cancellationToken = default(CancellationToken)) {
			return Task.Run(() => PutObject(request), cancellationToken);
		}
	}
}
