/*
 * A ScrollRect that calls act after the base handling when a drag or wheel scroll starts, and
 * calls upd after each base LateUpdate. Both default to empty delegates, so they can be invoked
 * without null checks.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class MyScroll : ScrollRect
{
    public System.Action act = () => { };
    public System.Action upd = () => { };

    public override void OnBeginDrag(PointerEventData eventData)
    {
        base.OnBeginDrag(eventData);
        act();
    }

    public override void OnScroll(PointerEventData data)
    {
        base.OnScroll(data);
        act();
    }

    protected override void LateUpdate()
    {
        base.LateUpdate();
        upd();
    }

    public override void OnInitializePotentialDrag(PointerEventData eventData)
    {
        base.OnInitializePotentialDrag(eventData);
    }
}
