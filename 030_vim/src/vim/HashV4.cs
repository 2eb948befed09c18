// New in the build: the hash of v4 projects, written from its callers (VimedTreeNode.cs, 031 ClouderProject).
// The code does not hold its own algorithm, so it uses the xxHash64 of Hash.
namespace vim
{
    public static class HashV4
    {
        public static ulong Long(string s)
        {
            return Hash.Long(s);
        }

        public static ulong file(ulong seed, string path, long size, byte[] buf)
        {
            return Hash.file(path, size, buf, false, seed);
        }
    }
}
