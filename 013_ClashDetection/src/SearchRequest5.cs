// New in the build: written from its callers (the ui5 search fields' requests; SearchRequest<T> in
// Filter.cs is the same request over the older SimpleFilterViewImpl).
using System;
using System.Text.RegularExpressions;
using aux;

/// <summary>
/// Search text of a SimpleFilterViewImpl5 as a filter request. With useWildcard, * and ? in the
/// text are wildcards; without it the text is found as it is. Both ignore case.
/// </summary>
public abstract class SearchRequest5<T> : FilterRequest<T>
{
    public SimpleFilterViewImpl5 view;

    public int OrderID { get; set; }
    protected Regex wildcardRegex { get; private set; }
    public string StringRequest
    {
        get => _stringRequest;
        protected set
        {
            if (_stringRequest == value)
                return;

            _stringRequest = value;
            StringRequestLower = string.IsNullOrEmpty(_stringRequest) ? _stringRequest : _stringRequest.ToLower();
            wildcardRegex = useWildcard
                ? TypeHelper.WildcardToRegex(_stringRequest, RegexOptions.IgnoreCase)
                : new Regex(Regex.Escape(_stringRequest ?? string.Empty), RegexOptions.IgnoreCase);
        }
    }
    public string StringRequestLower { get; private set; }
    public virtual bool IsActive { get => !string.IsNullOrEmpty(StringRequest); }

    private readonly bool useWildcard;
    private string _stringRequest;

    public event Action OnFilterValueChanged = () => { };

    public SearchRequest5(SimpleFilterViewImpl5 view, int orderId = 0, bool useWildcard = false)
    {
        this.view = view;
        this.useWildcard = useWildcard;
        this.view.OnFilterValueChanged += RefreshValue;
        this.OrderID = orderId;
        StringRequest = string.Empty;
    }

    public abstract bool MatchFilter(T item);

    /// <summary>
    /// Takes the view's text again; a change raises OnFilterValueChanged.
    /// </summary>
    public void RefreshValue()
    {
        if (view == null)
            return;

        if (StringRequest == view.Value)
            return;

        StringRequest = view.Value;
        RequestStringUpdated(StringRequest);
    }

    /// <summary>
    /// A new search text; a request that must prepare first (a delayed or content search)
    /// overrides it and calls RequestStringUpdatedImpl when ready.
    /// </summary>
    protected virtual void RequestStringUpdated(string requestString)
    {
        RequestStringUpdatedImpl();
    }

    protected void RequestStringUpdatedImpl()
    {
        OnFilterValueChanged.Invoke();
    }
}
