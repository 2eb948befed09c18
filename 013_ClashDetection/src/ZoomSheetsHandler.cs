/*
 * Forwards pinch changes as a zoom of Delta - 1 around the pinch center in UI coordinates to the
 * GestureSystem that the precedence list returns from Peek; with no system registered, pinches are
 * ignored.
 */
using UnityEngine;

[RequireComponent(typeof(ZoomGesture))]
public class ZoomSheetsHandler : MonoBehaviour
{
    readonly aux.PrecedenceList<GestureSystem> gestureSystems = new aux.PrecedenceList<GestureSystem>();
    ZoomGesture gesture;

    Vector2 zoomCenter;

    private void Start()
    {
        gesture = GetComponent<ZoomGesture>();
        gesture.StateChanged += OnStateChanged;
    }

    /// <summary>
    /// Systems register and unregister through these two methods, and only the one Peek returns
    /// receives zooms.
    /// </summary>
    public void PutGestureSystem(GestureSystem gs)
    {
        gestureSystems.Put(gs);
    }

    public void WithdrawGestureSystem(GestureSystem gs)
    {
        gestureSystems.Withdraw(gs);
    }

    private void OnStateChanged(object sender, GestureStateChangeEventArgs e)
    {
        if (gestureSystems.Count == 0)
            return;
        switch (e.State)
        {
            case Gesture.GestureState.Changed:
                zoomCenter = gesture.Center;
                zoomCenter = aux.UnityHelpers.AdoptScreenToUI(zoomCenter);
                // A pinch ratio of 1.1 is passed as 0.1, and 0.9 as -0.1.
                gestureSystems.Peek().ZoomTablet(gesture.Delta - 1, zoomCenter);
                break;
        }
    }

}
