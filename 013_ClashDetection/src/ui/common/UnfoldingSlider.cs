/*
 * Makes a button into a press-and-drag control. Pressing unfolds a VerticalSlider panel and
 * releasing folds it. While unfolded, the slider's offset becomes a modifier, which LateUpdate
 * reports through OnValueModifierWasChandged on every frame that it is non-zero. Folding and
 * unfolding go through the handler set in Awake, which resets the slider and switches its
 * dragging. Awake also records the layers of two element groups, so Refresh can move them while
 * unfolded and restore them afterwards.
 */
using System;
using iGUI;


namespace ui.common
{
    using UnityEngine;

    [RequireComponent(typeof(Area))]
    public class UnfoldingSlider : MonoBehaviour
    {
        [SerializeField]
        Element unfoldingButton;

        [SerializeField]
        ToggleButton plusIndicator;

        [SerializeField]
        ToggleButton minusIndicator;

        [SerializeField]
        Area sliderPanel;

        [SerializeField]
        VerticalSlider sliderControll;

        Area holder;

        /// <summary>
        /// Moved to layer 0 while unfolded. Their original layers are kept in the parallel array
        /// below.
        /// </summary>
        [SerializeField]
        iGUIElement[] decreseLayerElements;
        [NonSerialized]
        int[] decreseLayerElementsLayers;

        /// <summary>
        /// Moved to layer 9 while unfolded, and restored from the parallel array when folded.
        /// </summary>
        [SerializeField]
        iGUIElement[] increaseLayerElements;
        [NonSerialized]
        int[] increaseLayerElementsLayers;





        protected virtual void Awake()
        {
            holder = GetComponent<Area>();

            // Value is zeroed before IsDragging is set, so each drag starts from a base of 0. A
            // non-zero value also fires the change handler below, which clears modifier.
            OnIsUnfoldedWasChandged += (unfolded) =>
            {
                sliderPanel.setEnabled(unfolded);
                sliderControll.Value = 0.0f;
                sliderControll.IsDragging = unfolded;
                Refresh();
            };

            unfoldingButton.clickCallback += () =>
            {
                IsUnfolded = true;
            };

            unfoldingButton.onMouseUp += () =>
            {
                IsUnfolded = false;
            };

            sliderControll.OnValueWasChanged += (from, to) =>
            {
                // At most one indicator is lit: positive values light plus, negative values light
                // minus, and zero lights neither.
                plusIndicator.CurrentState = to > 0.0f ? 1 : 0;
                minusIndicator.CurrentState = to < 0.0f ? 1 : 0;
                modifier = to;
            };

            InitializeLayersElements();
        }

        /// <summary>
        /// Listeners are called once per frame for as long as the offset stays non-zero.
        /// </summary>
        protected virtual void LateUpdate()
        {
            if (Mathf.Approximately(modifier, 0.0f))
                return;

            if (OnValueModifierWasChandged != null)
                OnValueModifierWasChandged.Invoke(modifier);
        }

        /// <summary>
        /// Skipped while hidden. It copies modifier into the slider without raising the slider's
        /// change events.
        /// </summary>
        private void Refresh()
        {
            if (holder == null || !iGUIHelper.IsVisible(holder))
                return;

            sliderPanel.setEnabled(IsUnfolded);
            sliderControll.ValueSilent = modifier;
            RefreshLayersElements();
        }

        public bool Passive
        {
            set
            {
                holder.Passive = value;
                sliderPanel.Passive = value;
            }
        }

        public bool Blocked
        {
            set
            {
                holder.Blocked = value;
                sliderPanel.Blocked = value;
            }
        }

        /// <summary>
        /// Must run before RefreshLayersElements, which reads these arrays at the same indexes as
        /// the element arrays.
        /// </summary>
        private void InitializeLayersElements()
        {
            decreseLayerElementsLayers = new int[decreseLayerElements.Length];
            for(int i = 0; i < decreseLayerElements.Length; ++i)
                decreseLayerElementsLayers[i] = decreseLayerElements[i].layer;


            increaseLayerElementsLayers = new int[increaseLayerElements.Length];
            for (int i = 0; i < increaseLayerElements.Length; ++i)
                increaseLayerElementsLayers[i] = increaseLayerElements[i].layer;
        }

        private void RefreshLayersElements()
        {
            for (int i = 0; i < decreseLayerElements.Length; ++i)
            {
                int layer = IsUnfolded ? 0 : decreseLayerElementsLayers[i];
                decreseLayerElements[i].setLayer(layer);
            }

            for (int i = 0; i < increaseLayerElements.Length; ++i)
            {
                int layer = IsUnfolded ? 9 : increaseLayerElementsLayers[i];
                increaseLayerElements[i].setLayer(layer);
            }
        }



        public Action<bool> OnIsUnfoldedWasChandged;
        bool _isUnfolded = false;
        public bool IsUnfolded
        {
            get
            {
                return _isUnfolded;
            }

            set
            {
                if (_isUnfolded == value)
                    return;

                _isUnfolded = value;

                if (OnIsUnfoldedWasChandged != null)
                    OnIsUnfoldedWasChandged.Invoke(_isUnfolded);
            }
        }


        public Action<float, float> OnValueWasChandged;
        float _value = 0.0f;
        /// <summary>
        /// Separate from both the slider and modifier. Changes within Mathf.Approximately raise no
        /// event.
        /// </summary>
        public float Value
        {
            get
            {
                return _value;
            }

            set
            {
                if (Mathf.Approximately(_value, value))
                    return;

                var old = _value;
                _value = value;

                if (OnValueWasChandged != null)
                    OnValueWasChandged.Invoke(old, _value);
            }
        }


        float modifier = 0.0f;
        public event Action<float> OnValueModifierWasChandged;
    }
}
