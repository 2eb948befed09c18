/*
 * Contract for anything that exposes a read-only caption string.
 */
using UnityEngine;

public interface IHasCaption
{
    string Caption { get; }
}
