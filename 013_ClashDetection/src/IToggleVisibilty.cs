/*
 * Single-method contract for switching an element's visibility on or off.
 */
using UnityEngine;

public interface IToggleVisibilty
{
    void ToggleVisible(bool enable);
}
