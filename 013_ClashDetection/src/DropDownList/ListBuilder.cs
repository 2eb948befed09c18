/*
 * Base for components that fill a drop-down list: BuildList hands each new item to a callback,
 * CreateItem clones the item prefab, and Dirty lets a list manager request a rebuild.
 */
using System;
using System.Collections;
using UnityEngine;

namespace DropDownList
{
    public abstract class ListBuilder : MonoBehaviour
    {
        public GameObject item;

        public abstract IEnumerator BuildList<T>(Action<T> actionOnTheItem) where T : iGUIListItem;

        /// <summary>
        /// The default reports false and ignores writes, so only an override can force a rebuild.
        /// </summary>
        public virtual bool Dirty { get { return false; } set { } }

        protected T CreateItem<T>() where T : Component
        {
            var itm = Instantiate(item);
            if(itm == null)
            {
                return null;
            }
            return itm.GetComponent<T>();
        }
    }
}
