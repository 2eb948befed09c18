/*
 * Keeps a text shape's text, background and border settings in memory. Each property setter
 * compares, stores and raises OnModelWasChanged only on a real change, so subscribers refresh once
 * per change and never for a repeated value. ChangeTextSize and ChangeBorderWeight turn a float
 * speed into an integer step and go through the same setters, so they raise the event too.
 */
using System;

namespace markup
{
    public class TestTextInspectorModel : ITextInspectorModel
    {
        private ColorTypeEnum _textColor;
        private int _textSize;
        private TextAlignmentEnum _textAlignment;
        private ColorTypeEnum _backgroundColor;
        private OpacityTypeEnum _opacity;
        private ColorTypeEnum _borderColor;
        private int _weight;
        private LineTypeEnum _lineType;

        public void SaveShapeProps()
        {
            
        }
        
        public ColorTypeEnum TextColor
        {
            get { return _textColor; }
            set
            {
                // Returning on an equal value keeps OnModelWasChanged from firing for no change;
                // the same guard appears in every setter here.
                if(_textColor == value) return;
                _textColor = value;
                if(OnModelWasChanged != null)OnModelWasChanged();
            }
        }
        
        public int TextSize
        {
            get { return _textSize; }
            set
            {
                if(_textSize == value) return;
                _textSize = value;
                if(OnModelWasChanged != null)OnModelWasChanged();
            }
        }
        
        public TextAlignmentEnum TextAlignment
        {
            get { return _textAlignment; }
            set
            {
                if(_textAlignment == value) return;
                _textAlignment = value;
                if(OnModelWasChanged != null)OnModelWasChanged();
            }
        }

        /// <summary>
        /// Speeds close to zero do nothing. Otherwise the size changes by the doubled speed,
        /// truncated toward zero: speed 2.6 gives +5, -0.7 gives -1, and 0.3 gives 0, which the
        /// setter ignores. No range is enforced, so the size can go below zero.
        /// </summary>
        public void ChangeTextSize(float speed)
        {
            if (UnityEngine.Mathf.Approximately(speed, 0)) return;
            
            TextSize += (int)(speed * 2);
        }

        public ColorTypeEnum BackgroundColor
        {
            get { return _backgroundColor; }
            set
            {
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
        /// Same step rule as ChangeTextSize, applied to BorderWeight: speed 1.3 adds 2.
        /// </summary>
        public void ChangeBorderWeight(float speed)
        {
            if (UnityEngine.Mathf.Approximately(speed, 0)) return;
            
            BorderWeight += (int)(speed * 2);
        }

        /// <summary>
        /// Subscribers run synchronously inside the setter that raised the event.
        /// </summary>
        public event Action OnModelWasChanged;
    }
}
