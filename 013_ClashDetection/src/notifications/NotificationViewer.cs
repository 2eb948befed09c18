/*
 * Shows toast notifications in a container and removes them when their fade timer runs out or they
 * close. AddNotification shows a notification at once, or queues it while the markups or links
 * pause flag is set; clearing the pause replays the queue in order. Each shown notification adds
 * its content height to a running total kept between 0 and maxHeight. That total is passed to the
 * NotificationHolder to move the container, and removals subtract it again. Removed notifications
 * go to the garbage container and are destroyed one second later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using iGUI;
using ui.common;
using UnityEngine;

namespace notifications
{
    [RequireComponent(typeof(iGUIContainer))]
    public class NotificationViewer : MonoBehaviour
    {
        /// <summary>
        /// Seconds each notification stays before CheckToRemove takes it away.
        /// </summary>
        public float fadeTimeout = 20f;

        /// <summary>
        /// Upper bound for the summed content heights; a notification that would pass it first
        /// pushes one out.
        /// </summary>
        public float maxHeight = 200f;

        public NotificationHolder holder;
        public iGUIContainer garbage;
        private iGUIContainer notificationHolder;

        private float height;

        private List<NotificationModel> notifications;
        
        /// <summary>
        /// Grows with each shown notification and sets its order, so later notifications get higher
        /// values.
        /// </summary>
        private int notificationCounter;
        private List<NotificationModel> delayedNotifications = new List<NotificationModel>();
        
        private bool delayNotifications;

        private EventedProperty<bool> pauseForMarkups = new EventedProperty<bool>(false);
        private EventedProperty<bool> pauseForLinks = new EventedProperty<bool>(false);

        private AnyTrueProps pauseFlags;

        private void Awake()
        {
            notificationHolder = GetComponent<iGUIContainer>();
            this.notifications = new List<NotificationModel>();
            height = 0;

            pauseFlags = new AnyTrueProps(new[] { pauseForMarkups, pauseForLinks });
            pauseFlags.OnChanged += PauseFlags_OnChanged;
        }

        private void PauseFlags_OnChanged(bool pause)
        {
            if(pause)
                Pause();
            else
                Continue();
        }

        private void Update()
        {
            CheckToRemove();
        }

        private void CheckToRemove()
        {
            if (this.notifications == null)  
                return;

            if (this.notifications.Count == 0)
                return;

            // Time.deltaTime is scaled time, so timers stop while Time.timeScale is 0.
            var deltaSeconds = Time.deltaTime;
            var removableLogs = new List<NotificationModel>();
            foreach (var notification in this.notifications)
            {
                notification.FadeTimer -= deltaSeconds;
                if (notification.FadeTimer <= 0)
                    removableLogs.Add(notification);
            }

            // Removal runs after the loop because RemoveNotification changes the list, which would
            // break the foreach.
            removableLogs.ForEach(RemoveNotification); // Removable Toast remove step
        }

        public void RemoveAllNotifications()
        {
            // The loop runs backwards because each removal shrinks the list.
            for (var i = this.notifications.Count - 1; i >= 0; i--)
            {
                RemoveNotification(this.notifications[i]);
            }
        }

        public void AddNotification(NotificationModel notification)
        {
            if (delayNotifications)
            {
                delayedNotifications.Add(notification);
                return;
            }

            ShowNotification(notification);
        }

        public void TogglePauseForMarkups(bool pause)
        {
            pauseForMarkups.Value = pause;
        }

        public void TogglePauseForLinks(bool pause)
        {
            pauseForLinks.Value = pause;
        }

        private void Pause()
        {
            delayNotifications = true;
        }

        private void Continue()
        {
            delayNotifications = false;

            // The queue is copied and cleared first, so AddNotification can queue again if a pause
            // starts during the replay without changing the list being walked.
            var notificationsToProcess = new List<NotificationModel>(delayedNotifications);
            delayedNotifications.Clear();

            foreach (var notification in notificationsToProcess)
            {
                AddNotification(notification);
            }
        }

        private void ShowNotification(NotificationModel notification)
        {
            // Re-adding a notification that is already listed does not show it again.
            if (this.notifications.Contains(notification))
            {   // move notification to the garbage container and destroy it
                notification.SetParent(garbage.transform);
                Destroy(notification.contentHolder.gameObject, 1);
                return;
            }

            notificationCounter++;

            if (!CanAddNotification(notification))
            {
                // Min uses NotificationModel's own comparison, and only one notification is
                // removed; an empty list throws InvalidOperationException here. Example: maxHeight
                // 200, a total of 180 and a new height of 40 give 220, so one notification is
                // removed first.
                var min = this.notifications.Min();
                RemoveNotification(min);
            }

            // Closing a notification routes to RemoveNotification, which ignores notifications no
            // longer listed, so closing after a fade does nothing.
            notification.OnClose += RemoveNotification;
            notification.FadeTimer = fadeTimeout;
            notification.SetParent(notificationHolder.transform);
            notification.SetOrder(notificationCounter);
            this.notifications.Add(notification);

            // Resize holder
            ResizeHolder(notification.contentHolder.rect.height);
        }

        public void RemoveNotification(NotificationModel notification)
        {
            if (!this.notifications.Contains(notification))
                return;

            this.notifications.Remove(notification);
            notification.SetParent(garbage.transform);
            Destroy(notification.contentHolder.gameObject, 1);

            // Resize holder
            ResizeHolder(-notification.contentHolder.rect.height);
        }

        public int ItemCount
        {
            get { return this.notifications.Count; }
        }
     

        private bool CanAddNotification(NotificationModel notification)
        {
            var addingHeight = notification.contentHolder.rect.height;
            if (height + addingHeight > maxHeight)
                return false;

            return true;
        }

        private void ResizeHolder(float valueForResize)
        {
            // Example: a total of 190 plus 40 is clamped to 200.
            this.height = Mathf.Clamp(this.height + valueForResize, 0, maxHeight);

            if(holder != null)
            {
                holder.Height = this.height;
            }
        }
    }
}
