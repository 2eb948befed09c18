public partial class WindowWaitingForOperationsEnd
{
    /// <summary>
    /// The result type an untyped operation runs under in the typed queue; its value is dropped.
    /// </summary>
    private struct FakeResult
    {
    }
}
