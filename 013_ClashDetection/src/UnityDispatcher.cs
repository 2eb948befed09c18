using System;

/// <summary>
/// Runs an action on the main (Unity) thread, on the next update of vim's main-thread queue.
/// </summary>
public static class UnityDispatcher
{
    public static void BeginInvoke(Action action)
    {
        vim.MainThreadActions.Add(action);
    }
}
