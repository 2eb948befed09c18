/*
 * Draws a vertical IMGUI track and thumb inside an iGUI Area and turns mouse drags into a value
 * between start and end. While the area is visible, EventDispatcher sends drag events to MouseDrag
 * and repaint events to Repaint. Drags change the value only while IsDragging is set. Any
 * ShouldChangeValue handler can veto a Value change before OnValueWasChanged is raised, whereas
 * ValueSilent stores a value with neither step.
 */
using System;
using iGUI;
using UnityEngine;

namespace ui.common
{
    public sealed class VerticalSlider : Area
    {
        [SerializeField]
        private float start = 0.0f;

        [SerializeField]
        private float end;

        [SerializeField]
        private GUIStyle slider;

        [SerializeField]
        private GUIStyle thumb;

        public event Action<float, float> OnValueWasChanged;

        public float ValueSilent {private get;set;}
        /// <summary>
        /// Each ShouldChangeValue handler is asked in turn, and the first one to return false
        /// cancels the change, keeping the old value.
        /// </summary>
        public float Value
        {
            get { return ValueSilent;} 
            set
            {
                if (ValueSilent == value)
                    return;

                var old = ValueSilent;
                if(ShouldChangeValue != null)
                {
                    foreach (Func<float,float,bool> handler in ShouldChangeValue.GetInvocationList())
                        if (!handler(old, value))
                            return;
                }
                
                ValueSilent = value;

                if (OnValueWasChanged != null)
                {
                    OnValueWasChanged(old, ValueSilent);
                }
            }
        }

        public event Func<float,float,bool> ShouldChangeValue;

        public bool IsDragging
        {
            get
            {
                return _isDraging;
            }

            // Switching dragging on or off takes the current value as the base that drags are
            // offset from.
            set
            {
                if (_isDraging == value)
                    return;

                _isDraging = value;
                dragStartValue = Value;
            }
        }


        float dragStartValue = 0.0f;
        bool _isDraging = false;

        protected override void EventDispatcher(EventType eventTypeForControl, Event currentEvent)
        {
            base.EventDispatcher(eventTypeForControl, currentEvent);

            if (!Visible)
                return;

            switch (eventTypeForControl)
            {
                case EventType.MouseDrag:
                    MouseDrag(currentEvent);
                    break;

                case EventType.Repaint:
                    Repaint();
                    break;
            }
        }

        /// <summary>
        /// The value follows the pointer's offset from the track centre, not from where the press
        /// began. Example: a track 220 high with no padding, a 20-high thumb, start -1 and end 1
        /// make ValuesPerPixel 100, so a pointer 50 below centre with a base of 0 sets 0.5.
        /// </summary>
        private void MouseDrag(Event currentEvent)
        {
            if (!IsDragging)
                return;

            GUI.changed = true;
            var delta = LocalMousePosition(currentEvent);
            Value = Clamp(dragStartValue + delta / ValuesPerPixel());
        }

        private void Repaint()
        {
            slider.Draw(rect, GUIContent.none, Id);
            thumb.Draw(ThumbRect(), GUIContent.none, Id);
        }

        /// <summary>
        /// At the value start the thumb sits at the top of the padded track. With the numbers
        /// above, a value of 0.5 puts it 150 below the top padding.
        /// </summary>
        private Rect ThumbRect()
        {
            var rateAt = ValuesPerPixel();
            return new Rect(rect.x + slider.padding.left, (ClampedCurrentValue - start)*rateAt + rect.y + slider.padding.top, rect.width - slider.padding.horizontal, ThumbSize);
        }

        private float ValuesPerPixel()
        {
            return (float)(rect.height - slider.padding.vertical - ThumbSize) / (end - start);
        }


        private float ClampedCurrentValue { get { return Clamp(Value); } }


        /// <summary>
        /// The bounds are the smaller and larger of start and end, so a reversed range still
        /// clamps.
        /// </summary>
        private float Clamp(float value)
        {
            return Mathf.Clamp(value, MinValue, MaxValue);
        }

        float MaxValue
        {
            get
            {
                return Mathf.Max(start, end);
            }
        }

        float MinValue
        {
            get
            {
                return Mathf.Min(start, end);
            }
        }

        /// <summary>
        /// A fixed height on the thumb style takes priority. Otherwise the style's vertical padding
        /// sets the size.
        /// </summary>
        private float ThumbSize
        {
            get
            {
                if (thumb.fixedHeight != 0.0f)
                    return thumb.fixedHeight;
                return thumb.padding.vertical;
            }
        }

        private float LocalMousePosition(Event currentEvent)
        {
            return currentEvent.mousePosition.y - rect.center.y;
        }

        /// <summary>
        /// New sliders start with blank styles copied from GUIStyle.none.
        /// </summary>
        public override void onCreate()
        {
            base.onCreate();
            slider = new GUIStyle(GUIStyle.none);
            thumb = new GUIStyle(GUIStyle.none);
        }
        protected override void Awake()
        {
            base.Awake();
        }

        protected override void Start()
        {
            base.Start();
        }
    }
}
