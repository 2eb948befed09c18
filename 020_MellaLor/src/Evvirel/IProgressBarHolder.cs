/*
 * Gives access to an export ProgressBar and an application exit that takes a success flag.
 */
namespace Evvirel
{
    public interface IProgressBarHolder
    {
        ProgressBar exportProgress { get; set; }

        void ExitApp(bool isOk);
    }
}
