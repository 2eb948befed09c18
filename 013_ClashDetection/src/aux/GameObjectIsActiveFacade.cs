/*
 * Wraps a GameObject's own active flag in a bool property, so callers can read or set it and
 * subscribe to changes without touching the GameObject directly.
 */
using System;
using UnityEngine;

namespace aux
{
    public class GameObjectIsActiveFacade
    {
        private readonly GameObject gameObject;

        public bool Value 
        {
            get
            {
                return this.gameObject.activeSelf;
            }
            set 
            {
                var wasActive = this.gameObject.activeSelf;
                if (value == wasActive)
                {
                    return;
                }
                this.gameObject.SetActive(value);
                this.OnChanged?.Invoke(value);
            }
        }

        public event Action<bool> OnChanged;

        public GameObjectIsActiveFacade(GameObject gameObject)
        {
            this.gameObject =  gameObject;
        }
    }
}
