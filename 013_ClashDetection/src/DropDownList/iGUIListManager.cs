/*
 * Drives a drop-down: a title toggle button opens and closes an item container, and opening it
 * rebuilds the items through the assigned ListBuilder when a rebuild is pending. Refresh starts
 * BuildList as a coroutine. The coroutine clears the list, lets the builder pass each new item to
 * AddItem2Gallery, and afterwards reselects the item whose Id matches the title read before the
 * build. SelectedItem keeps one item selected at a time and mirrors its Id in the title. Clicking
 * an item calls ProcessItem, which closes the list unless a subclass overrides it.
 */
using System;
using System.Collections;
using iGUI;
using UnityEngine;

namespace DropDownList
{
    [RequireComponent(typeof(iGUIElement))]
    public abstract class iGUIListManager : MonoBehaviour
    {
        public iGUIToggleButtonExtented titleButton;

        public iGUIContainer itemList;

        private iGUIElement holder;
        private bool _needRebuild = true;

        private iGUIListItem _selectedItem;

        public ListBuilder ListBuilder;

        public bool Visible
        {
            get
            {
                return itemList != null && itemList.enabled;
            }
            set
            {
                // Nothing happens without both references or when the list is already in the
                // wanted state, so Refresh runs only on a real change from closed to open.
                if(itemList == null || titleButton == null)
                {
                    return;
                }

                if (itemList.enabled == value)
                {
                    return;
                }

                itemList.setEnabled(value);
                titleButton.CurrentState = value ? 1 : 0;
                if (value)
                {
                    Refresh();
                }
            }
        }

        public string Title
        {
            get
            { 
                return titleButton != null
                    ? titleButton.label.text 
                    : string.Empty;
            }
            set
            {
                if(titleButton == null)
                {
                    return;
                }

                titleButton.label.text = value;
            }
        }

        protected virtual void Awake()
        {
            holder = GetComponent<iGUIElement>();
            // Any enable callback from the holder element closes the list.
            holder.enableCallback += (element) =>
            {
                Visible = false;
            };

            if(titleButton != null)
            {
                titleButton.clickCallback += clickCallback;
            }
        }

        /// <summary>
        /// Virtual; the base version only closes the list.
        /// </summary>
        public virtual void ProcessItem(iGUIListItem item)
        {
            Visible = false;
        }

        public iGUIListItem SelectedItem
        {

            get { return _selectedItem; }
            set
            {
                if(_selectedItem == value)
                {
                    return;
                }

                if (_selectedItem != null)
                {
                    _selectedItem.UnSelect();
                }

                _selectedItem = value;

                if (_selectedItem != null)
                {
                    _selectedItem.Select();
                }

                // With no selection, the title falls back to aux.UserText.selectDropDownListItem.
                string title = _selectedItem != null ? _selectedItem.Id : aux.UserText.selectDropDownListItem;
                Title = title;
            }
        }

        protected bool NeedRebuild
        {
            get
            {
                // The flag is sticky: once the builder reports Dirty, it stays set until a build
                // completes, even if Dirty later turns false. It starts true, so the first Refresh
                // builds.
                _needRebuild |= ListBuilder != null && ListBuilder.Dirty;
                return _needRebuild;
            }
        }

        protected IEnumerator BuildList(Action<bool> finishCallBack)
        {
            if(!NeedRebuild)
            {
                if (finishCallBack != null)
                {
                    finishCallBack(false);
                }
                yield break;
            }

            // Clearing also resets SelectedItem and therefore the title, which is why Refresh
            // reads the title before starting.
            ClearList();

            // Without a builder, the list stays empty and the rebuild remains pending.
            if (ListBuilder == null)
            {
                if(finishCallBack != null)
                {
                    finishCallBack(false);
                }
                yield break;
            }

            
            Action<iGUIListItem> action = item =>
                {
                    AddItem2Gallery(item);
                };

            IEnumerator builder = ListBuilder.BuildList(action);

            // Each value the builder yields is passed on, so this coroutine waits whenever the
            // builder does.
            while (builder.MoveNext())
            {
                yield return builder.Current;
            }

            itemList.refreshRect();
            _needRebuild = false;
            if (finishCallBack != null)
            {
                finishCallBack(true);
            }
        }

        protected void Select(string id)
        {
            iGUIListItem item = Find(id);
            SelectedItem = item;
        }

        protected virtual void clickCallback(iGUIElement caller)
        {
            Visible = !Visible;
        }

        protected iGUIListItem Find(string id)
        {
            // Returns null for a missing or empty container, or when no Id matches.
            if(itemList == null || itemList.itemCount == 0)
            {
                return null;
            }

            foreach (var item in itemList.items)
            {
                var listItem = item.GetComponent<iGUIListItem>();

                if (listItem == null)
                {
                    continue;
                }
                // The comparison ignores case.
                if (listItem.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
                {
                    return listItem;
                }
            }
            return null;
        }

        private Coroutine coroutine;
        public void Refresh()
        {
            // A non-null coroutine makes this call return without starting a second build.
            if(coroutine != null)
            {
                return;
            }

            // The title is captured now because ClearList will replace it with the placeholder
            // text.
            string id = Title;
            Action<bool> callBack = result =>
                {
                    if (result)
                    {

                        Select(id);
                    }
                    coroutine = null;
                };
            var builder = BuildList(callBack);
            coroutine = StartCoroutine(builder);
        }

        private void OnDisable()
        {
            // A build stopped here stays pending and runs again on the next Refresh.
            if (coroutine != null)
            {
                StopCoroutine(coroutine);
                coroutine = null;
            }
        }

        private void AddItem2Gallery(iGUIListItem item)
        {
            if(item == null)
            {
                return;
            }
            // Setting controller routes the item's clicks back to ProcessItem here.
            item.controller = this;
            item.transform.parent = itemList.transform;
        }

        private void ClearList()
        {
            SelectedItem = null;
            if (itemList != null && itemList.itemCount > 0)
            {
                itemList.removeAll();
            }
        }

        private static void ArrangeItems(iGUIContainer container)
        {
            var y = 0f;
            foreach (var item in container.items)
            {
                item.setY(y);
                y += item.getAbsoluteRectNonScaled().height;
            }
            container.refreshRect();
        }
    }
}
