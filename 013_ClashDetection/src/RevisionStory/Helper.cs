/*
 * Shares one constant key string, the label used for revision numbers.
 */
namespace RevisionStory
{
    public static class Helper
    {
        public const string DBVersionsKey = "Revision Number";
    }
}
