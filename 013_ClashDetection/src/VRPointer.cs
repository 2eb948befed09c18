/*
 * Moves this object to follow the online pointer proxy with the highest weight. Each proxy raises
 * start and stop events; the handlers keep _currentProxy pointing at the best online proxy, and
 * Update copies its position and rotation every frame.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public sealed class VRPointer : MonoBehaviour
{
    [SerializeField]
    private List<VRPointerProxyBase> _proxyList = new List<VRPointerProxyBase>();

    private VRPointerProxyBase _currentProxy;

    //*- Unity's Methods -*//

    public void Awake()
    {
        // Sorted descending by weight, so FirstOrDefault on stop picks the highest-weight online
        // proxy.
        _proxyList.Sort((x, y) => y.Weight.CompareTo(x.Weight));
        // Each proxy is subscribed and enabled, and proxies already online are offered at once. If
        // a handler runs twice for the same proxy, no harm is done, because a proxy only replaces
        // a strictly lighter one.
        _proxyList.ForEach(x =>
        {
            x.ProxyStartEvent += ProxyStartHandler;
            x.ProxyStopEvent += ProxyStopHandler;
            x.enabled = true;
            if (x.Online)
                ProxyStartHandler(x);
        });
    }

    //*- ProxyEventsHandler -*//
    void ProxyStopHandler(VRPointerProxyBase proxy)
    {
        if (_currentProxy == proxy)
        {
            // Because the list is sorted, this picks the heaviest online proxy, or null if none is
            // online; with null, Update does nothing.
            var tempLink = _proxyList.FirstOrDefault(x => x.Online);
            _currentProxy = tempLink;
        }
    }

    void ProxyStartHandler(VRPointerProxyBase proxy)
    {
        // Ties keep the current proxy: with a current weight of 10, a new proxy of weight 10 is
        // ignored and one of weight 20 replaces it.
        if (!_currentProxy || _currentProxy.Weight < proxy.Weight)
            _currentProxy = proxy;
    }

    //*- Unity's Methods -*//
    void Update()
    {
        if(!_currentProxy)
            return;

        transform.position = _currentProxy.transform.position;
        transform.rotation = _currentProxy.transform.rotation;
    }
}
