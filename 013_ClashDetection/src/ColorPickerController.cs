/*
 * Drives a hue-and-brightness picker over a color wheel. The shown color is a full-brightness base
 * color scaled by a separate brightness factor, and the two are stored apart. Setting Color splits
 * an incoming color back into base and brightness through ColorWheelModel. BaseColor, Brightness
 * and SetColor set the parts directly, and each setter calls Refresh, which repaints colorElement
 * and moves pickerElement to the base color's spot on the wheel. A click between pointer enter and
 * exit samples the wheel under the mouse and takes that color as the new base, unless it lies off
 * the disc.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public sealed class ColorPickerController : MonoBehaviour
{
    private float _brightness = 1f;
    private Color _baseColor;

    public event Action OnColorWasChanged;
    public Color Color
    {
        get
        {
            // Only RGB is scaled and the base alpha is kept, so brightness 0 gives black with the
            // base alpha.
            Color c = BaseColor;
            c.r *= Brightness;
            c.g *= Brightness;
            c.b *= Brightness;
            return c;
        }
        set
        {
            // A transparent color is taken as the base as it is, and brightness is reset to 1.
            if (Mathf.Approximately(value.a, 0f))
            {
                _brightness = 1f;
                _baseColor = value;
            }
            else
            {
                Vector2 res = Vector2.zero;
                // Only the brightness output is used here, and it is the largest channel. Example:
                // (0.5, 0.25, 0) gives brightness 0.5 and base (1, 0.5, 0).
                ColorWheelModel.color2Square(value, ref res.x, ref res.y, ref _brightness);

                // A near-black color would mean dividing by almost zero, so brightness becomes 0
                // and the base falls back to white.
                if (_brightness > 0.001f)
                {
                    _baseColor = new Color(value.r / _brightness, value.g / _brightness, value.b / _brightness, value.a);
                }
                else
                {
                    _brightness = 0;
                    _baseColor = Color.white;
                }
            }

            Refresh();
            OnColorWasChanged?.Invoke();
        }
    }

    public void SetColor(Color baseColor, float brightness)
    {
        // When both parts are unchanged there is no refresh and no event. Unlike the single-part
        // setters, this raises only OnColorWasChanged.
        if (Mathf.Approximately(_brightness, brightness)
            && _baseColor == baseColor)
        {
            return;
        }

        _brightness = brightness;
        _baseColor = baseColor;
        Refresh();
        OnColorWasChanged?.Invoke();
    }

    public event Action OnBrightnessWasChanged;
    public float Brightness
    {
        get { return _brightness; }
        set
        {
            if (Mathf.Approximately(_brightness, value))
            {
                return;
            }

            _brightness = value;
            Refresh();
            OnBrightnessWasChanged?.Invoke();
        }
    }

    public event Action OnBaseColorWasChanged;
    public Color BaseColor
    {
        get { return _baseColor; }
        set
        {
            if (_baseColor == value)
            {
                return;
            }

            _baseColor = value;
            Refresh();
            OnBaseColorWasChanged?.Invoke();
        }
    }

    [SerializeField] private Graphic colorElement;
    [SerializeField] private RectTransform pickerElement;
    /// <summary>
    /// Clicked or sampled colors are accepted only if alpha is at least (255 - alphaTolerancy) /
    /// 255. Because square2Color returns alpha 0 outside the disc and 1 inside, any value below 255
    /// rejects points off the wheel.
    /// </summary>
    [SerializeField] [Range(0, 255)] private int alphaTolerancy;

    private void Refresh()
    {
        colorElement.color = Color;

        float brightness = 0;
        Vector2 pointerPositionOnSquare = Vector2.zero;
        // Only the position outputs are used. The base color maps to a point in the unit disc,
        // which is scaled by half the holder's width and height to get the marker's anchored
        // position.
        ColorWheelModel.color2Square(BaseColor, ref pointerPositionOnSquare.x, ref pointerPositionOnSquare.y,
            ref brightness);

        pointerPositionOnSquare.x *= holder.rect.width * 0.5f;
        pointerPositionOnSquare.y *= holder.rect.height * 0.5f;
        pickerElement.anchoredPosition = pointerPositionOnSquare;
    }

    private RectTransform _holder;
    private bool isDraggable;

    private RectTransform holder
    {
        get
        {
            if (_holder == null)
            {
                _holder = transform as RectTransform;
            }

            return _holder;
        }
    }

    private void Start()
    {
        // Seeds the base color from wherever the marker sits. The field is written directly, so
        // neither Refresh nor any change event runs.
        Color c = GetColor(pickerElement.position);
        if (c.a >= (255 - alphaTolerancy) / 255f)
        {
            _baseColor = c;
        }
    }

    private Color GetColor(Vector3 position)
    {
        Vector2 pos;
        VRManager.ScreenPointToLocalPointInRectangle(holder, position, out pos);

        // Normalizes the local point so the holder's half-size maps to 1, then clamps it to the
        // square. The square's corners still lie outside the unit disc and come back transparent.
        pos.x /= holder.rect.width * 0.5f;
        pos.y /= holder.rect.height * 0.5f;
        pos.x = Mathf.Clamp(pos.x, -1f, 1f);
        pos.y = Mathf.Clamp(pos.y, -1f, 1f);

        return ColorWheelModel.square2Color(pos.x, pos.y);
    }

    public void OnEnter()
    {
        isDraggable = true;
    }
    public void OnExit()
    {
        isDraggable = false;
    }

    public void OnClick()
    {
        // Clicks count only between OnEnter and OnExit.
        if (isDraggable)
        {
            Vector3 mousePosition = Input.mousePosition;
            Color c = GetColor(mousePosition);
            if (c.a >= (255 - alphaTolerancy) / 255f)
            {
                BaseColor = c;
            }
        }
    }
}
