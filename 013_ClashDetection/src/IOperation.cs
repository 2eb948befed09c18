/// <summary>
/// Contract for a cancellable operation with a progress flag and description text.
/// </summary>
public interface IOperation
{
    bool InProgress { get; }
    string description { get; }
    void Cancel();
}
