/*
 * Listens for motion events and casts each event's ray through a UI raycaster. BlockEvent is
 * raised when the ray hits nothing, or hits something outside the blocker object's hierarchy. Hits
 * on the blocker or any of its children return silently. Subscription happens in Awake.
 */
using System;

using MotionInput;
using MotionInput.RayCast;

using UnityEngine;

public sealed class VRBlocker : BlockerBase
{
    [SerializeField]
    private MotionBase _motion;

    [SerializeField]
    private GameObject _blockerObject;

    /// <summary>
    /// Starts with an empty handler, so raising it never hits a null delegate.
    /// </summary>
    public override event Action BlockEvent = () => { };

    private RaycasterBase _raycaster = new UIRaycaster();

    private void Awake()
    {
        _motion.MotionEvent += MotionHandler;
    }

    private void MotionHandler(object sender, RayRef data)
    {
        var go = _raycaster.GetObject(data.ray, SettingsService.ignoreTransparentOnClick);

        if (!go)
        {
            BlockEvent();
            return;
        }

        // Walks from the hit object up through its parents; the loop ends when the parent becomes
        // null.
        for (Transform t = go.transform; t; t = t.parent)
        {
            if (t.gameObject.Equals(_blockerObject))
            {
                return;
            }
        }

        BlockEvent();
    }


   
}
