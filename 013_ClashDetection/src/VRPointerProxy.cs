/*
 * Defines the pointer proxy contract of weight, online state and start/stop events. The concrete
 * proxy is online while it is enabled and raises its events from OnEnable and OnDisable.
 */
using UnityEngine;
using System;

public abstract class VRPointerProxyBase : MonoBehaviour
{
    /// <summary>
    /// 255, the same upper bound as the Range on _weight.
    /// </summary>
    public const uint MaxWeight = 0xFF;

    public abstract event Action<VRPointerProxyBase> ProxyStartEvent;
    public abstract event Action<VRPointerProxyBase> ProxyStopEvent;

    public abstract uint Weight { get; } //* Weight in [0..255]
    public abstract bool Online { get; }
}

/// <summary>
/// Emits Start and Stop events when enabled and disabled.
/// </summary>
public sealed class VRPointerProxy : VRPointerProxyBase
{
    [SerializeField, Range(0, 255)]
    private uint _weight;

    public override uint Weight { get { return _weight; } }
    public override bool Online { get { return enabled; } }

    /// <summary>
    /// Each event starts with an empty handler, so it can be invoked without a null check even when
    /// nothing has subscribed.
    /// </summary>
    public override event Action<VRPointerProxyBase> ProxyStartEvent = a => {};
    public override event Action<VRPointerProxyBase> ProxyStopEvent = a => {};

    //*- Unity Callbacks -*//

    void OnEnable()
    {
        ProxyStartEvent(this);
    }

    void OnDisable()
    {
        ProxyStopEvent(this);
    }
}
