/*
 * Anything whose running work can be asked to stop.
 */
namespace DorviLin
{
    public interface ICancellable
    {
        void Cancel();
    }
}
