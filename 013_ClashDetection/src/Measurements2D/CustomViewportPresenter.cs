/*
 * Presents one viewport row. It wraps a CustomViewport, keeps a selection flag, and writes the
 * name, scale caption and selection to a ViewportListElement when one exists. View click and
 * toggle events are relayed outward, and selection changes raise their own event.
 */
using System;
using ui6;

namespace Measurements2D
{
    public class CustomViewportPresenter : Presenter<ViewportListElement>, IDrawableCustomHeight
    {
        public CustomViewport ViewportData;
        public bool IsSelected { get; private set; }
        
        /// <summary>
        /// Rows report a fixed height of 32, unlike sheet rows, which use HelperV5.UIElementHeight.
        /// </summary>
        public float height => 32;


        public event Action OnClick;
        public event Action OnToggleClick;
        public event Action OnIsSelectedChanged;
        
        
        public CustomViewportPresenter(ViewportListElement prefab, CustomViewport data) : base(prefab)
        {
            ViewportData = data;
        }


        public void SetName(string name)
        {
            // The name is written into the wrapped CustomViewport, so any other holder of the same
            // object sees it.
            ViewportData.Name = name;
            if (IsViewExist)
            {
                View.SetName(name);
            }
        }
        
        
        protected override void RefreshView()
        {
            if (IsViewExist)
            {
                View.SetName(ViewportData.Name);
                RefreshScaleCaption();
                View.SetIsSelected(IsSelected);
            }
        }


        public void SetIsSelected(bool value)
        {
            IsSelected = value;
            // The event fires on every call, even when the value is unchanged, and before the view
            // is updated.
            OnIsSelectedChanged?.Invoke();
            
            if (IsViewExist)
            {
                View.SetIsSelected(IsSelected);
            }
        }


        private void RefreshScaleCaption()
        {
            string value = string.Empty;
            // Preset scales use the preset caption table; otherwise the custom scale is captioned
            // exactly or as ≈1:N.
            if(ViewportData.IsUsingPresetScale == true)
            {
                value = ViewportData.PresetScale.GetCaption();
            }
            else
            {
                value = ViewportData.CustomScale.GetCaption();
            }
            View.SetScaleCaption(value);
        }
        
        
        protected override void SubscribeForView()
        {
            if (IsViewExist)
            {
                View.OnClick += OnClickHandler;
                View.OnToggleClick += OnToggleClickHandler;
            }
        }
        
        
        protected override void UnsubscribeFromView()
        {
            if (IsViewExist)
            {
                View.OnClick -= OnClickHandler;
                View.OnToggleClick -= OnToggleClickHandler;
            }
        }


        private void OnClickHandler()
        {
            OnClick?.Invoke();
        }
        
        
        private void OnToggleClickHandler()
        {
            OnToggleClick?.Invoke();
        }
    }
}
