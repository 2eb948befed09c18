/*
 * Lists the kinds of progress message, numbered upward from LoadScene at zero.
 */
namespace evvirel
{
    public class Progress
    {
        public enum Message
        {
            LoadScene = 0,
            RebuildMeshes,
            ConvertPointCloud,
            Save
        };
    }
}
