/*
 * Declares a properties mode that can be activated, closed, reloaded, given loaders and ticked.
 */
namespace PropsHelper
{
    public interface IPropMode
    {
        bool ReactsToLastInteracted { get; }

        void Activate();

        void Close();

        void ReloadProps();

        void AddLoader(ILoader loader);

        void Tick();
    }
}
