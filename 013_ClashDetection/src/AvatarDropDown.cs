/*
 * Shows and hides an avatar dropdown menu and turns its profile and logout clicks into events.
 * Clicking the avatar toggles the menu. Either menu item closes the menu before raising its event,
 * and the event is skipped when nothing has subscribed.
 */
using System;
using UnityEngine;
using iGUI;

public class AvatarDropDown : MonoBehaviour
{
    [SerializeField] private ui.common.Area avatar;
    [SerializeField] private iGUIElement dropDown;

    [SerializeField] private ui.common.Area profile;
    [SerializeField] private ui.common.Area logout;

    public event Action onLogout;
    public event Action onGo2Profile;

    void Awake()
    {
        avatar.clickCallback += () => { dropDown.enabled = !dropDown.enabled; };
        profile.clickCallback += Go2Profile;
        logout.clickCallback += ChangeUser;
    }

    private void ChangeUser()
    {
        dropDown.enabled = false;
        if (onLogout != null) onLogout();
    }

    private void Go2Profile()
    {
        dropDown.enabled = false;
        if (onGo2Profile != null) onGo2Profile();
    }
}
