/*
 * Declares a mode that can be activated and closed.
 */
namespace SSet
{
    public interface IMode
    {
        void Activate();

        void Close();
    }
}
