using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using aux;

/// <summary>
/// Holds the issue chat's filter (its type flags loaded from MarkerChatFilterStorage) and tells
/// the connected chats when it changes. A message is shown when its type is among the flags and,
/// with a search text, when the text (* and ? as wildcards, case ignored) matches it.
/// Written from its callers (GUIMarkerChat).
/// </summary>
public class MarkerChatFilterService
{
    public interface IConnection
    {
    }

    public static MarkerChatFilterService Instance => LSingleton<MarkerChatFilterService>.Instance;

    public event Action OnChanged;

    private readonly MarkerChatFilterContext context = new MarkerChatFilterContext();
    private readonly List<IConnection> connections = new List<IConnection>();

    public MarkerChatFilterService()
    {
        new MarkerChatFilterStorage().Load(context);
    }

    public void Connect(IConnection connection)
    {
        if (!connections.Contains(connection))
        {
            connections.Add(connection);
        }
    }

    public void Disconnect(IConnection connection)
    {
        connections.Remove(connection);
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
