/*
 * Forwards SpaceWare device events to the advanced camera; it is disabled on Android and iOS
 * players.
 */
using UnityEngine;

public class SpaceWareInput : InteractiveCamera.Input
{
    protected override void Awake()
    {
        base.Awake();
        enabled = Application.platform != RuntimePlatform.Android &&
                  Application.platform != RuntimePlatform.IPhonePlayer;
    }

    protected override void Start()
    {
        base.Start();
        Events.Subscribe<SpaceWareEvent>(OnSpaceWareEvent);
    }

    public void OnSpaceWareEvent(SpaceWareEvent ev)
    {
        // Events pass in this navigation mode, or when a model root exists and the state is
        // compatible.
        if (!NavigationManager.IsThisNavigationMode &&
            (Scene.vimRoot == null || !NavigationManager.IsThisNavigationCompatibleState))
        {
            return;
        }

        advancedCamera.InjectSpaceWare(ev);
    }
}
