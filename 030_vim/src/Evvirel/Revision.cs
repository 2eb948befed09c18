/*
 * Holds a revision number and a revision hash as mutable static strings.
 */
namespace Evvirel
{
    public static class Revision
    {
        public static string revisionN = "69066";
        public static string revisionHash = "538e0a9f287cd5298093842857901b59473bc1c3";
    }
}
