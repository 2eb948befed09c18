/*
 * Presenter for one column header, generic over its column type T. It takes its width, minimum
 * width and enabled flag from HeaderData and spawns or recycles a Header view on demand. Create
 * and Release must be paired: Create spawns the view, pushes name, width and tooltip, and
 * subscribes to sort clicks and language changes, and Release undoes all of that. Calls made
 * without a view are ignored or return None. Width is still stored in that case and is applied on
 * the next Create.
 */
using System;
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
    public class HeaderPresenter<T> : IHeaderPresenter, IHeader
    {
        /// <summary>
        /// Identifies the column; subclasses use it to look up the caption and tooltip.
        /// </summary>
        public T Type;

        public float Width { get; private set; }
        public bool IsEnabled { get; set; }

        public bool IsMain => false;
        /// <summary>
        /// Reads the view directly, so a view must already exist; check IsViewExist first.
        /// </summary>
        public float PositionX => view.PositionX;
        public bool IsViewExist => view != null;
        public int MinWidth => minWidth;
        
        private int minWidth;

        private Header prefab;
        private Header view;

        public event Action OnSortButtonClicked;

        public HeaderPresenter(HeaderData<T> data, T type, Header prefab)
        {                        
            this.minWidth = data.MinWidth;
            this.Width = data.Width;
            this.Type = type;
            this.prefab = prefab;
            IsEnabled = data.IsEnabled;
        }

        public void Create(Transform parent)
        {
            // The guard keeps repeated Create calls from spawning a second view or subscribing
            // twice.
            if (view == null)
            {
                view = prefab.Spawn(parent);
                RefreshVisual();                
                SubscribeToEvents();
                // While the view exists, a language change re-pushes the name, width and tooltip.
                Daltalia.Localization.LocalizationImpl.Instance.OnLanguageWasChanged += LanguageChangedHandler;
            }
        }

        public void Release()
        {
            if (view != null)
            {
                Daltalia.Localization.LocalizationImpl.Instance.OnLanguageWasChanged -= LanguageChangedHandler;
                UnsubscribeFromEvents();
                
                view.Recycle(true);
                view = null;
            }
        }

        /// <summary>
        /// The base returns an empty name; subclasses supply the caption.
        /// </summary>
        protected virtual string GetColumnName()
        {
            return "";
        }

        private void LanguageChangedHandler()
        {
            RefreshVisual();
        }

        private void RefreshVisual()
        {
            if (view != null)
            {
                view.SetName(GetColumnName());
                view.SetWidth(this.Width);
                view.SetTooltip(GetTooltipCaption());
            }            
        }

        private void SubscribeToEvents()
        {
            if (view != null)
            {
                view.OnSortAreaClicked += View_SortClickHandler;                
            }
        }

        private void UnsubscribeFromEvents()
        {
            if (view != null)
            {
                view.OnSortAreaClicked -= View_SortClickHandler;
            }
        }
        
        private void View_SortClickHandler()
        {
            OnSortButtonClicked?.Invoke();
        }

        public void SetPosition(float x)
        {
            if (view != null)
            {
                view.SetPosition(new Vector2(x, 0));
            }
        }

        public void SetWidth(float value)
        {
            // The width is clamped up to minWidth, so minWidth 60 and value 40 give 60. The width
            // is kept even without a view.
            this.Width = Mathf.Max(minWidth, value);            
            if (view != null)
            {
                view.SetWidth(Width);
            }
        }

        public bool HoverHandled(Vector2 mousePos)
        {
            return GetHoverHandler(mousePos) != eHeaderGestureConsumer.None;
        }

        public eHeaderGestureConsumer GetHoverHandler(Vector2 mousePos)
        {
            if (view != null)
            {
                return view.GetHoverHandler(mousePos);
            }

            return eHeaderGestureConsumer.None;
        }

        public eHeaderDropSide GetDropSide(Vector2 pos)
        {
            if (view != null)
            {
                return view.GetDropSide(pos);
            }

            return eHeaderDropSide.None;
        }

        protected virtual string GetTooltipCaption()
        {
            return string.Empty;
        }
    }
}
