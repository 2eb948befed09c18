/*
 * Document identity and change fingerprint, plus the content bytes to index.
 */
namespace FTS.Core
{
    public interface IFtsDocumentFingerprint
    {
        string Uuid { get; }
        long Fingerprint { get; }
        int Category { get; }
    }

    public interface IFtsDocument : IFtsDocumentFingerprint
    {
        byte[] Content { get; }
    }
}
