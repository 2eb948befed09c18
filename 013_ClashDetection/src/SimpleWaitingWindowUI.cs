/*
 * Holds the cancel area the logic listens to, and shows or hides the window through its
 * transparency animation.
 */
using ui.common;
using UnityEngine;

public sealed class SimpleWaitingWindowUI : MonoBehaviour
{
    [SerializeField]
    public Area cancelElement;

    [SerializeField]
    private Animatable transparencyAnimation;

    public void Toggle(bool visible)
        => transparencyAnimation.Visible = visible;
}
