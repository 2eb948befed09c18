// New in the build: written from its callers (progress operations set by 031 RevisionControl).
namespace Amazon
{
    /// <summary>
    /// The operation a progress reports (ProgressAsyncInterface.setOperation); IDLE is none.
    /// </summary>
    public enum OperationEnum
    {
        IDLE = 0,
        LocalActionStart = 1,
    }
}
