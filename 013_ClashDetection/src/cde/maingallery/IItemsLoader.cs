/*
 * Loader contract: Load returns a loading context, and success or failure is reported by event.
 */
namespace cde.maingallery
{
    public interface IItemsLoader
    {
        event System.Action<IItemsContext> OnSuccess;
        event System.Action<BaseErrorContext> OnError;
        LoadingContext Load();
    }
}
