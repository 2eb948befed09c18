/*
 * Tracks whether creating regular issues is blocked for the loaded project, and stores the result
 * as its own bool value.
 */
using amazon.lib;
using ralveto;

public class RegularIssuesCreationDisabledObserver : EventedProperty<bool>
{
    bool IsProjectLocal;
    bool Disabled;
    
    public RegularIssuesCreationDisabledObserver()
    {
        LoadedProject.OnProjectWasChanged += OnProjectWasChangedHandler;
        amazon.lib.RevisionControl.OnProjectPropsChanged += OnProjectPropsChangedHandler;
    }

    void OnProjectWasChangedHandler(Project from, Project to)
    {
        // Switching to no project keeps the previous state.
        if (to != null)
        {
            IsProjectLocal = to.IsLocal;
            Disabled = to.Params.RegularIssuesCreationDisabled;
            Refresh();
        }
    }

    void OnProjectPropsChangedHandler(Project proj)
    {
        if (proj == LoadedProject.Instance)
        {
            Disabled = proj.Params.RegularIssuesCreationDisabled;
            Refresh();
        }
    }

    void Refresh()
    {
        // The value is true only for a non-local project whose params disable creation; a local
        // project always gives false.
        Value = !IsProjectLocal && Disabled;
    }
}
