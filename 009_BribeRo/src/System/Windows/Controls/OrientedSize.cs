/*
 * Holds a size as two lengths, Direct along the orientation and Indirect across it, so layout code
 * can work in those terms while Width and Height map onto them. With Vertical orientation Height
 * is Direct and Width is Indirect; any other orientation maps Width to Direct, so Horizontal with
 * width 10 and height 4 gives Direct 10 and Indirect 4.
 */
using System;

using System.Windows;

namespace System.Windows.Controls
{
    /// <summary>
    /// A struct that wraps a Size and provides properties on it
    /// that are relative to the Orientation, instead of absolute as a Size is.
    /// </summary>
    internal struct OrientedSize
    {
        public OrientedSize(Orientation orientation) : this(orientation, 0.0, 0.0) { }

        public OrientedSize(Orientation orientation, double width, double height)
        {
            _orientation = orientation;
            // Both fields are zeroed first because the Width and Height setters below are property
            // calls, which a struct constructor may only make once every field is assigned.
            _direct = 0;
            _indirect = 0;
            Width = width;
            Height = height;
        }

        public Orientation Orientation
        {
            get { return _orientation; }
        }

        public double Direct
        {
            get { return _direct; }
            set { _direct = value; }
        }

        public double Indirect
        {
            get { return _indirect; }
            set { _indirect = value; }
        }

        public double Width
        {
            get { return (_orientation == Orientation.Vertical) ? Indirect : Direct; }
            set { if (_orientation == Orientation.Vertical) { Indirect = value; } else { Direct = value; } }
        }

        public double Height
        {
            get { return (_orientation == Orientation.Vertical) ? Direct : Indirect; }
            set { if (_orientation == Orientation.Vertical) { Direct = value; } else { Indirect = value; } }
        }

        Orientation _orientation;
        Double      _direct;
        Double      _indirect;
    }
}
