/*
 * Notification component that counts two instances as equal when their runtime type, notification
 * kind and string value all match, ignoring every other field.
 */
using System;
using UnityEngine;

public class BaseNotification : MonoBehaviour, IEquatable<BaseNotification> {

    protected enum NotificationType {
        CameraShare,
        ViewPoints
    }
    
    protected NotificationType Type;
    protected string Value;

    public bool Equals(BaseNotification obj) {
        if (obj == null || GetType() != obj.GetType()) return false;

        // Compare only the important fields
        return Type == obj.Type && Value == obj.Value;
    }
}
