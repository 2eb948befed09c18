/*
 * Keeps a shape's fill and border settings in memory. Each property setter raises
 * OnModelWasChanged only when the value really changes, so a subscriber such as an inspector's
 * Refresh runs once per actual change, synchronously, before the setter returns.
 */
using System;

namespace markup
{
    public class TestPrimitiveInspectorModel : IPrimitiveInspectorModel
    {
        private ColorTypeEnum _backgroundColor;
        private OpacityTypeEnum _opacity;
        private ColorTypeEnum _borderColor;
        private int _weight;
        private LineTypeEnum _lineType;
        
        public void SaveShapeProps()
        {
            
        }

        public ColorTypeEnum BackgroundColor
        {
            get { return _backgroundColor; }
            set
            {
                // Equal values return early, so no change event is raised.
                if(_backgroundColor == value) return;
                _backgroundColor = value;
                if(OnModelWasChanged != null)OnModelWasChanged();
            }
        }

        public OpacityTypeEnum BackgroundOpacity
        {
            get { return _opacity; }
            set
            {
                if(_opacity == value) return;
                _opacity = value;
                if(OnModelWasChanged != null)OnModelWasChanged();
            }
        }

        public ColorTypeEnum BorderColor
        {
            get { return _borderColor; }
            set
            {
                if(_borderColor == value) return;
                _borderColor = value;
                if(OnModelWasChanged != null)OnModelWasChanged();
            }
        }

        public int BorderWeight
        {
            get { return _weight; }
            set
            {
                if(_weight == value) return;
                _weight = value;
                if(OnModelWasChanged != null)OnModelWasChanged();
            }
        }

        public LineTypeEnum BorderLineType
        {
            get { return _lineType; }
            set
            {
                if(_lineType == value) return;
                _lineType = value;
                if(OnModelWasChanged != null)OnModelWasChanged();
            }
        }

        /// <summary>
        /// Speeds close to zero are ignored. Otherwise the weight moves by the doubled speed,
        /// truncated toward zero: 1.3 adds 2, -1.3 subtracts 2, and 0.4 gives 0, so the setter sees
        /// no change and raises no event.
        /// </summary>
        public void ChangeBorderWeight(float speed)
        {
            if (UnityEngine.Mathf.Approximately(speed, 0)) return;
            
            BorderWeight += (int)(speed * 2);
        }

        /// <summary>
        /// Raised after each real property change; it is null when nothing has subscribed.
        /// </summary>
        public event Action OnModelWasChanged;
    }
}
