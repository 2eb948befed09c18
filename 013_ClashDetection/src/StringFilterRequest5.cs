/*
 * The same string filter for the SearchRequest5 base: an empty request matches all items, and
 * otherwise the base's wildcard regex decides.
 */
using System;

public class StringFilterRequest5 : SearchRequest5<string>
{
    public StringFilterRequest5(SimpleFilterViewImpl5 filter, int orderBy = 0) : base(filter, orderBy, false)
    {

    }

    public override bool MatchFilter(string item)
    {
        if (StringRequest == String.Empty)
        {
            return true;
        }

        if (wildcardRegex.IsMatch(item))
        {
            return true;
        }

        return false;
    }
}
