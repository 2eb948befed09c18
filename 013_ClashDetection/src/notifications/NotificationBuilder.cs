// New in the build: written from its callers (the collaboration manager, the list of users and the camera
// share controller, which hand the notifications to NotificationViewer).
using amazon.lib.Notifier;
using aux;
using ui.common;
using UnityEngine;

/// <summary>
/// Makes the collaboration notifications ("Name requesting control", ...) from the notification prefab, an
/// element that shows the user and what happened; a click on it closes it.
/// </summary>
public class NotificationBuilder : MonoBehaviour
{
    [SerializeField] Element notificationPrefab;

    public NotificationModel BuildRequestControlNotification(NetworkUser user)
    {
        return Build(user, UserText.RequestingControl);
    }

    public NotificationModel BuildUserStartedNewSessionNotification(NetworkUser user)
    {
        return Build(user, UserText.StartedNewSession);
    }

    public NotificationModel BuildUserQuitSessionNotification(NetworkUser user)
    {
        return Build(user, UserText.QuitTheSession);
    }

    NotificationModel Build(NetworkUser user, string action)
    {
        var element = Instantiate(notificationPrefab);
        var model = new NotificationModel(element);
        element.Title = user.FirstName + " " + user.LastName + " " + action;
        element.clickCallback += model.Close;
        return model;
    }
}
