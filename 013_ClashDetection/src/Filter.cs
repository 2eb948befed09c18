/*
 * Keeps a search string in step with a filter view's text field and tests items against it.
 * SearchRequest subscribes to the view's change event when it is built. On each change it copies
 * the new text and rebuilds a lower-case copy and a case-insensitive wildcard regex, then raises
 * its own OnFilterValueChanged. WatchersFilterRequest uses that regex to match collaboration users
 * by first or last name.
 */
using collaboration;
using System;
using System.Text.RegularExpressions;
using aux;
using static SceneBuilder;

public abstract class SearchRequest<T> : FilterRequest<T>
{
    public SimpleFilterViewImpl view;
        
    public int OrderID { get; set; }
    protected Regex wildcardRegex { get; private set; }
    public string StringRequest
    {
        get => _stringRequest;
        protected set
        {
            // Returning on equal text skips rebuilding the regex when a change event carries the
            // same value.
            if (_stringRequest == value)
                return;

            _stringRequest = value;
            // Null or empty text is stored as is instead of being lowered.
            StringRequestLower = string.IsNullOrEmpty(_stringRequest) ? _stringRequest : _stringRequest.ToLower();
            wildcardRegex = TypeHelper.WildcardToRegex(_stringRequest, RegexOptions.IgnoreCase);
        }
    }
    public string StringRequestLower { get; private set; }
    public virtual bool IsActive { get => !string.IsNullOrEmpty(StringRequest); }

    private string _stringRequest = string.Empty;

    public event Action OnFilterValueChanged = () => { };

    public SearchRequest(SimpleFilterViewImpl view, int orderId = 0)
    {
        this.view = view;
        // The view is dereferenced here, so it must be non-null when the request is constructed.
        this.view.OnFilterValueChanged += OnFilterChanged;
        this.OrderID = orderId;

        // The backing field already holds the empty string, so this assignment returns early and
        // the regex stays unbuilt. The next line therefore sets the lower-case copy directly.
        // MatchFilter reads the regex only after IsActive confirms non-empty text.
        StringRequest = string.Empty;
        StringRequestLower = string.Empty;
    }

    public abstract bool MatchFilter(T item);

    private void OnFilterChanged()
    {
        if (view == null)
            return;

        if (StringRequest == view.TextField.Value)
            return;

        StringRequest = view.TextField.Value;
        OnFilterValueChanged.Invoke();
    }
}

public class WatchersFilterRequest : SearchRequest<CollaborationUserElement2>
{
    public override bool MatchFilter(CollaborationUserElement2 item) 
    {
        var user = item.person;
        // The editor user is rejected before the IsActive check, so it is excluded even when no
        // search text is set.
        if (Singleton<CollaborationManager>.Instance.IsEditorUser(user))
            return false;
            
        if (!IsActive)
            return true;

        // A missing person passes every active search.
        if (user == null)
            return true;

        if (wildcardRegex.IsMatch(user.FirstName))
            return true;

        if (wildcardRegex.IsMatch(user.LastName))
            return true;

        return false;
    }
    public WatchersFilterRequest(SimpleFilterViewImpl view, int orderId = 0) : base(view, orderId) { }
}
