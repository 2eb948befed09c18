/*
 * Contracts for filtering items of type T. A Filter connects and disconnects FilterRequest sources
 * and answers PassFilter for each item. Requests and views report value changes through events,
 * and the Filter raises OnFilterChanged.
 */
using System;

public interface FilterRequest<T>
{
    bool IsActive { get; }
    event Action OnFilterValueChanged;
    bool MatchFilter(T item);
    int OrderID { get; set; }
}

public interface FilterView
{
    event Action OnFilterValueChanged;
}

public interface Filter<T>
{
    bool IsActive { get; }

    string NoMatchesFoundMessage { get; }

    void ConnectRequest(FilterRequest<T> request);

    void DisconnectRequest(FilterRequest<T> request);

    bool PassFilter(T item);

    event Action OnFilterChanged;

    void FireOnFilterChanged();
}
