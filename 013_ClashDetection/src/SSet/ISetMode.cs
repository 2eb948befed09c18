/*
 * Extends the mode with its current state and whether drag and drop is enabled.
 */
namespace SSet
{
    public interface ISetMode : IMode
    {
        StateEnum currentState { get; }
        bool IsDragAndDropEnabled { get; }

    }
}
