/*
 * Base class for color controls that hold a color as a full-brightness base color plus a
 * brightness factor. Color multiplies the two, and Refresh, supplied by subclasses, redraws after
 * any change. Setting BaseColor or Brightness only redraws, while the protected Color setter and
 * ChangeModel also raise OnColorWasChanged.
 */
using System;
using UnityEngine;

namespace ui5 {
  abstract public class ColorPropertyController : MonoBehaviour {
    [SerializeField]
    protected uCP.ColorAxis property;


    public Color Color {
      get {
        var col = BaseColor;
        col.r *= Brightness;
        col.g *= Brightness;
        col.b *= Brightness;
        return col;
      }
      protected set {
      uCP.HSV c = value;
      // Below brightness 0.001 the previous base color is kept, so black keeps its hue. Otherwise
      // RGB is divided by the HSV value: (0.4, 0.2, 0) gives base (1, 0.5, 0) and brightness 0.4.
      if ( c.v > 0.001 ) {
        _baseColor = value;
        _baseColor.r /= c.v;
        _baseColor.g /= c.v;
        _baseColor.b /= c.v;
      }

      _brightness = c.v;

      Refresh();

      FireColorWasChanged();
    }
    }

    public event Action<ColorPropertyController> OnColorWasChanged;

    protected void FireColorWasChanged() {
      if ( OnColorWasChanged != null ) OnColorWasChanged( this );
    }


    private float _brightness = 0;
    public float Brightness {
      get {
        return _brightness;
      }
      set {
        _brightness = value;

        Refresh();
      }
    }

    private Color _baseColor;
    public Color BaseColor {
      get {
        return _baseColor;
      }
      set {
        _baseColor = value;

        Refresh();
      }
    }

    protected virtual void Start() { }

    protected void ChangeModel(Color color) {
      uCP.HSV hsv = color;
      switch ( property ) {
        case uCP.ColorAxis.Value:
          Brightness = hsv.v;
          FireColorWasChanged();
          break;
        case uCP.ColorAxis.Alpha:
          _baseColor.a = hsv.a;
          FireColorWasChanged();
          break;
        default:
          // A non-black color that arrives with zero alpha is given alpha 1.
          if ( !Mathf.Approximately( color.r, 0 ) || !Mathf.Approximately( color.g, 0 ) || !Mathf.Approximately( color.b, 0 ) ) {
            if ( Mathf.Approximately( color.a, 0 ) )
              color.a = 1;
          }
          Color = color;
          break;
      }
    }

    protected abstract void Refresh();
  }
}
