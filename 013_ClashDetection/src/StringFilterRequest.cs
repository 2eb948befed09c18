/*
 * Filter for plain strings: an empty request matches every item; otherwise the item must match the
 * wildcard regex built by the SearchRequest base.
 */
using System;
using UnityEngine;

public class StringFilterRequest : SearchRequest<string>
{
    public StringFilterRequest(SimpleFilterViewImpl filter, int orderBy = 0) : base(filter, orderBy)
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
