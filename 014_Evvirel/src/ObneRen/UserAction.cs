// New in the build: written from its callers (EvvirelForm sets it, EvvirelPluginExport acts on it).
namespace ObneRen
{
    /// <summary>
    /// The button the user pressed in the plug-in's dialog.
    /// </summary>
    public enum UserAction
    {
        None,
        Expor,
        IssueTracker,
        NewIssue
    }
}
