using System.Globalization;

namespace fts
{
    public partial class FtsWrapper
    {
        private partial class CdeFtsDocument
        {
            /// <summary>
            /// A Box file's fingerprint: the first 64 bits of its SHA-1 (hex), so a new version of
            /// the file changes it; 0 when the file has no hash.
            /// </summary>
            private static long HashFromSha1(string sha1)
            {
                if (string.IsNullOrEmpty(sha1) || sha1.Length < 16)
                    return 0;
                return ulong.TryParse(sha1.Substring(0, 16), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong hash) ? (long)hash : 0;
            }
        }
    }
}
