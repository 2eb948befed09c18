/*
 * Holds a marker with its markups in packed form until a size is known. Unpack passes that size to
 * the pack and wraps the resulting list, with the same marker, in an IssueAndMarkups.
 */
using markup;
using UnityEngine;

public struct IssueAndMarkupsPack 
{
    MarkerComponent markerComponent;
    IMarkupsPack pack;

    public MarkerComponent marker
    {
        get
        {
            return markerComponent;
        }
        private set
        {
            markerComponent = value;
        }
    }

    public IssueAndMarkupsPack(MarkerComponent marker, IMarkupsPack pack)
    {
        if (marker == null || pack == null)
        {
            Debug.LogError(" marker == null || pack == null, not supported");
        }

        this.marker = marker;
        this.pack = pack;
    }

    public IssueAndMarkups Unpack(Vector2 size)
    {
        return new IssueAndMarkups(marker, pack.Unpack(size));
    }
}
