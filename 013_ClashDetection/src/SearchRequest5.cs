// New in the build: written from its callers (the UI5 lists' search requests, FilteredScroll, ListSelectName).
using System;
using System.Text.RegularExpressions;
using aux;

/// <summary>
/// The UI5 twin of SearchRequest: one text criterion read from a SimpleFilterViewImpl5. With
/// useWildcard the text's '*' and '?' are wildcards; without, wildcardRegex matches the text
/// itself. Both ignore case.
/// </summary>
public abstract class SearchRequest5<T> : FilterRequest<T>
{
    public SimpleFilterViewImpl5 view;

    public int OrderID { get; set; }
    protected Regex wildcardRegex { get; private set; }
    readonly bool useWildcard;

    public string StringRequest
    {
        get => _stringRequest;
        protected set
        {
            _stringRequest = value ?? string.Empty;
            StringRequestLower = _stringRequest.ToLower();
            wildcardRegex = useWildcard
                ? TypeHelper.WildcardToRegex(_stringRequest, RegexOptions.IgnoreCase)
                : new Regex(Regex.Escape(_stringRequest), RegexOptions.IgnoreCase);
        }
    }
    public string StringRequestLower { get; private set; }
    public virtual bool IsActive { get => !string.IsNullOrEmpty(StringRequest); }

    private string _stringRequest = string.Empty;

    public event Action OnFilterValueChanged = () => { };

    public SearchRequest5(SimpleFilterViewImpl5 view, int orderId = 0, bool useWildcard = true)
    {
        this.view = view;
        this.OrderID = orderId;
        this.useWildcard = useWildcard;
        StringRequest = string.Empty;
        if (view != null)
            view.OnFilterValueChanged += RefreshValue;
    }

    public abstract bool MatchFilter(T item);

    /// <summary>
    /// Takes the view's text again; a change raises OnFilterValueChanged.
    /// </summary>
    public void RefreshValue()
    {
        if (view == null)
            return;

        var value = view.IsNullOrEmpty ? string.Empty : view.Value;
        if (StringRequest == value)
            return;

        StringRequest = value;
        OnFilterValueChanged.Invoke();
    }
}
