/*
 * Wraps a string as a named item; its name, order key and id all return that string by default.
 * Sorting compares orderString, so subclasses can change the order by overriding it.
 */
using UnityEngine;
using System;

public class StringWrapper: IGotNameAdvanced, IComparable<StringWrapper>
{
    private string name;

    public virtual string nameStr
    {
        get
        {
            return name;
        }
    }

    public virtual string orderString
    {
        get
        {
            return name;
        }
    }

    public virtual string idString
    {
        get
        {
            return name;
        }
    }

    public StringWrapper(string name)
    {
        this.name = name;
    }

    public int CompareTo(StringWrapper other)
    {
        // The order is that of string.CompareTo on orderString; other must not be null.
        return this.orderString.CompareTo(other.orderString);
    }

    public override string ToString()
    {
        return nameStr;
    }
}
