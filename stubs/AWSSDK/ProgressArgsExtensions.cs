// Members of the private AWS SDK fork that the stock AWSSDK.S3 3.7 lacks: the bytes added since the last progress event.
using System.Reflection;

namespace Amazon.S3.Model
{
    public static class ProgressArgsExtensions
    {
        extension(TransferProgressArgs e)
        {
            /// <summary>
            /// The SDK keeps this value (UploadProgressArgs, WriteObjectProgressArgs) but does not
            /// publish it on the base class.
            /// </summary>
            public long IncrementTransferred
            {
                get
                {
                    var p = e.GetType().GetProperty("IncrementTransferred", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (p != null)
                        return (long)p.GetValue(e, null);
                    var f = e.GetType().GetField("_incrementTransferred", BindingFlags.Instance | BindingFlags.NonPublic);
                    return f != null ? (long)f.GetValue(e) : 0L;
                }
            }
        }
    }
}
