/*
 * An object whose background color can be set.
 */
using UnityEngine;

public interface IGotBackground
{
    void SetBackground(Color color);
}
