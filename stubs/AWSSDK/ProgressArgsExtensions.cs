// Members of the private AWS SDK fork that the stock AWSSDK.S3 3.7 lacks: the bytes added since the last progress event.
using System.Reflection;

namespace Amazon.S3.Model
{
    public static class ProgressArgsExtensions
    {
        static readonly PropertyInfo incrementTransferred = typeof(TransferProgressArgs).GetProperty("IncrementTransferred", BindingFlags.Instance | BindingFlags.NonPublic);

        extension(TransferProgressArgs e)
        {
            /// <summary>
            /// The SDK keeps this value on the base class (UploadProgressArgs, WriteObjectProgressArgs)
            /// but as an internal property.
            /// </summary>
            public long IncrementTransferred => (long)incrementTransferred.GetValue(e, null);
        }
    }
}
