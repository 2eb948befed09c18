using System;
using System.Collections.Generic;
using System.Linq;
using aux;

/// <summary>
/// A filter made of the requests connected to it (kept in their OrderID order): an item passes
/// when every request matches it (each request lets everything through while it is empty, and
/// may still hide items then). A change of any request raises OnFilterChanged.
/// </summary>
public class FilterImpl<T> : Filter<T>
{
    private readonly List<FilterRequest<T>> requests = new List<FilterRequest<T>>();

    public event Action OnFilterChanged;

    public virtual bool IsActive => requests.Any(r => r.IsActive);

    public virtual string NoMatchesFoundMessage => UserText.noMatchesMessage;

    public void ConnectRequest(FilterRequest<T> request)
    {
        if (request == null || requests.Contains(request))
        {
            return;
        }
        requests.Add(request);
        // A stable sort, so requests of one order stay in the order they were connected.
        var ordered = requests.OrderBy(r => r.OrderID).ToList();
        requests.Clear();
        requests.AddRange(ordered);
        request.OnFilterValueChanged += FireOnFilterChanged;
    }

    public void DisconnectRequest(FilterRequest<T> request)
    {
        if (requests.Remove(request))
        {
            request.OnFilterValueChanged -= FireOnFilterChanged;
        }
    }

    public bool PassFilter(T item)
    {
        foreach (var request in requests)
        {
            if (!request.MatchFilter(item))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The items that do not pass.
    /// </summary>
    public IEnumerable<T> ExcludeFilter(IEnumerable<T> items)
    {
        return items.Where(item => !PassFilter(item));
    }

    public void FireOnFilterChanged()
    {
        OnFilterChanged?.Invoke();
    }
}
