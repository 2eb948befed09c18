using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using aux;

/// <summary>
/// Holds the issue chat's filter (its type flags loaded from and saved to MarkerChatFilterStorage),
/// takes the changes the connected chats' filter bars report, and tells the chats when it changes. A message is shown when its type is among the flags and,
/// with a search text, when the text (* and ? as wildcards, case ignored) matches it.
/// Written from its callers (GUIMarkerChat).
/// </summary>
public class MarkerChatFilterService
{
    public interface IConnection
    {
        GUIMarkerChatFilters filterView { get; }
    }

    public static MarkerChatFilterService Instance => LSingleton<MarkerChatFilterService>.Instance;

    public event Action OnChanged;

    private readonly MarkerChatFilterContext context = new MarkerChatFilterContext();
    private readonly List<IConnection> connections = new List<IConnection>();
    private readonly MarkerChatFilterStorage storage = new MarkerChatFilterStorage();

    public MarkerChatFilterService()
    {
        storage.Load(context);
    }

    public void Connect(IConnection connection)
    {
        if (!connections.Contains(connection))
        {
            connections.Add(connection);
            connection.filterView.OnSearchStringChanged += SetSearchString;
            connection.filterView.OnTypeFlagsChanged += SetTypeFlags;
        }
        connection.filterView.Refresh(context);
    }

    public void Disconnect(IConnection connection)
    {
        if (connections.Remove(connection))
        {
            connection.filterView.OnSearchStringChanged -= SetSearchString;
            connection.filterView.OnTypeFlagsChanged -= SetTypeFlags;
        }
    }

    private void SetSearchString(string text)
    {
        context.SearchString = text ?? string.Empty;
        Changed();
    }

    private void SetTypeFlags(MarkerChatFilterContext.TypeFilterFlags flags)
    {
        context.TypeFlags = flags;
        storage.Save(context);
        Changed();
    }

    /// <summary>
    /// Every connected filter bar shows the new filter, then the chats refilter.
    /// </summary>
    private void Changed()
    {
        foreach (var connection in connections)
        {
            connection.filterView.Refresh(context);
        }
        OnChanged?.Invoke();
    }

    public static bool HasAnyFilter()
    {
        return Instance.context.HasAnyFilter;
    }

    public static bool MatchFilter(GUIMarkerChat.IFiltarableMessage message)
    {
        var filter = Instance.context;
        if (filter.HasTypeFilter && !message.IsMatchesTypes(filter.TypeFlags))
        {
            return false;
        }
        if (filter.HasStringFilter && !message.IsMatchesStringFilter(filter.SearchString.WildcardToRegex(RegexOptions.IgnoreCase)))
        {
            return false;
        }
        return true;
    }
}
