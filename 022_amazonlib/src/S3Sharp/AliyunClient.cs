using Amazon.Runtime;
using Amazon.S3;
using amazon.lib.WebStorage;

namespace S3Sharp {
	/// <summary>
	/// Alibaba Cloud OSS through its S3-compatible API: virtual-hosted bucket names and SigV4,
	/// with the temporary credentials the product's server hands out.
	/// </summary>
	public class AliyunClient : AmazonS3Client {
		public AliyunClient(CredentialsProvider credentialsProvider, amazon.lib.WebStorage.ClientConfig config)
			: base(new ClientS3Sharp.AWSCredentialsWrap(credentialsProvider), new AmazonS3Config {
				ServiceURL = config.ServiceURL,
				ForcePathStyle = false,
				SignatureVersion = "4",
				Timeout = config.Timeout,
				ReadWriteTimeout = config.ReadWriteTimeout,
				MaxErrorRetry = config.MaxErrorRetry,
				ConnectionLimit = config.ConnectionLimit,
			}) {
		}
	}
}
