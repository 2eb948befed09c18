// Members of the private AWS SDK fork that the stock AWSSDK.Core 3.7 lacks: the Canceled flag of a client's config.
namespace Amazon.Runtime
{
    public static class ClientConfigExtensions
    {
        extension(IClientConfig config)
        {
            /// <summary>
            /// Set to stop the client's requests: the next request fails with
            /// S3Sharp.AWSSDKUtils.UserCancelException (once S3Sharp.AWSSDKUtils.Register has run).
            /// </summary>
            public bool Canceled
            {
                get { return S3Sharp.AWSSDKUtils.IsCanceled(config); }
                set { S3Sharp.AWSSDKUtils.SetCanceled(config, value); }
            }
        }
    }
}
