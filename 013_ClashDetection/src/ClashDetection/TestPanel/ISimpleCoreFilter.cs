/*
 * Test-panel core filter that processes one ClashTestDataWrapper per call.
 */
namespace ClashDetection.TestPanel
{
    public interface ISimpleCoreFilter: ICoreFilter
    {
        void ProcessFilter ( ClashTestDataWrapper clashTest );
    }
}
