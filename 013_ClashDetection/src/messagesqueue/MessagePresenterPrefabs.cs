/*
 * Groups the serialized view prefabs that the message presenters are built from. InitPools creates
 * the object pools for the simple, marker-error and sync prefabs, and MessagesQueueView calls it
 * from Awake before any presenter is created.
 */
using System;
using aux;
using UnityEngine;

namespace messagesqueue
{
    [Serializable]
    public class MessagePresenterPrefabs
    {
        [SerializeField]
        public SimpleMessageView simpleMessagePrefab;
        [SerializeField]
        public MarkerErrorMessageView markerErrorMessagePrefab;
        [SerializeField]
        public ProcoreDetachErrorAggregateView procoreAttachStateErrorAggregatePrefab;
        [SerializeField]
        public SyncMessageView syncMessageViewPrefab;

        public void InitPools()
        {
            simpleMessagePrefab.CreatePool();
            markerErrorMessagePrefab.CreatePool();
            syncMessageViewPrefab.CreatePool();
        }
    }
}
