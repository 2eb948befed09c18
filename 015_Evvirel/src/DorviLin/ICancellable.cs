/*
 * Single-method contract letting callers request cancellation through Cancel.
 */
namespace DorviLin
{
    public interface ICancellable
    {
        void Cancel();
    }
}
