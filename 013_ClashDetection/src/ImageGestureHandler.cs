/*
 * Pans and zooms an iGUIImage. Wheel and pinch zoom about the pointer, zoom buttons zoom about the
 * image centre, and a drag moves the image. The fit methods scale and place the image to fit a
 * holder rect or to show a UV sub-rect on screen. Zoom is kept as a uniform scale applied about
 * the image's centre, so the visible position and size come from GetImgPosition and GetImgSize
 * rather than from positionAndSize. Every gesture method except BlockMouseDown returns true, which
 * ends the handler search. GetProps and ApplyPosition save and restore the position and scale.
 */
using System;
using iGUI;
using UnityEngine;

public class ImageGestureHandler : MonoBehaviour, IGestureHandler, IZoomButtonsHandler
{
	/// <summary>
	/// position is the image's local position and scale its scale. absoluteOffset is the
	/// container's absolute position at capture time, so ApplyPosition can make up for a container
	/// that has moved since.
	/// </summary>
	public class ImgProps
	{
		public Vector2 position;

		public float scale;

		public Vector2 absoluteOffset;

		public ImgProps(Vector2 offset, float scale, Vector2 absoluteOffset)
		{
			position = offset;
			this.scale = scale;
			this.absoluteOffset = absoluteOffset;
		}
	}

	[SerializeField]
	private iGUIImage image;

	/// <summary>
	/// Each wheel step or zoom button multiplies or divides the scale by this factor, and Zoom
	/// keeps the scale between minZoom and maxZoom.
	/// </summary>
	private float zoomKf = 1.2f;

	private float maxZoom = 50f;

	private float minZoom = 0.2f;

	public virtual bool BlockMouseDown(Vector2 mouse)
	{
		return false;
	}

	public event Action OnDoubleClick;

	public void Reset(Vector2 size, float scale)
	{
		image.scale = new Vector2(scale, scale);
		image.setWidth(size.x);
		image.setHeight(size.y);
	}

	public void Fit()
	{
		FitTo(image.container.rect.size);
	}

	public void FitHandler(Rect rect)
	{
		FitTo(rect.size, rect.min);
	}

	public void ApplyPosition(ImgProps props)
	{
		// For example, if the container moved from x=100 to x=80 since GetProps, b.x is 20 and the
		// image shifts right by 20, keeping the same absolute place.
		Vector2 b = props.absoluteOffset - image.container.getAbsoluteRectNonScaled().position;
		image.setPosition(props.position + b);
		image.scale = new Vector2(props.scale, props.scale);
		image.container.refreshRect();
	}

	/// <summary>
	/// Scales a UV sub-rect of the image down so it fits the screen, keeping its aspect ratio; it
	/// never scales up. It returns the visible size in DPI-scaled units. For example, the full rect
	/// of a 1000x500 image on an 800x600 screen gives a scale of 0.8 and a size of (800,400) before
	/// the trims.
	/// </summary>
	public Vector2 FitToUVRect(Rect uvRect)
	{
		Vector2 vector = new Vector2(image.image.width, image.image.height);
		Rect rect = new Rect(uvRect.x * vector.x, uvRect.y * vector.y, uvRect.width * vector.x, uvRect.height * vector.y);
		Vector2 vector2 = new Vector2(aux.UnityHelpers.ui3ScreenWidth, aux.UnityHelpers.ui3ScreenHeight);
		Vector2 size = rect.size;
		Vector2 vector3 = rect.size;
		float num = 1f;
		if (size.x > vector2.x || size.y > vector2.y)
		{
			float num2 = size.x / size.y;
			if (vector2.x / vector2.y > num2)
			{
				num = vector2.y / size.y;
				vector3 = new Vector2(size.x * num, aux.UnityHelpers.ui3ScreenHeight);
			}
			else
			{
				num = vector2.x / size.x;
				vector3 = new Vector2(aux.UnityHelpers.ui3ScreenWidth, size.y * num);
			}
		}
		vector3 *= RetinaSupport.uiDPIScale;
		image.scale = new Vector2(num, num);
		// Scale pivots about the image centre, so the offset is corrected by the sub-rect position
		// relative to that centre, weighted by (1 - scale).
		Vector2 vector4 = rect.position - vector * 0.5f;
		Vector2 zero = -new Vector2(rect.x, rect.y);
		zero += (1f - num) * vector4;
		// The position is floored one unit lower and the returned size two units smaller.
		zero.x = Mathf.FloorToInt(zero.x - 1f);
		zero.y = Mathf.FloorToInt(zero.y - 1f);
		vector3.x = Mathf.FloorToInt(vector3.x - 2f);
		vector3.y = Mathf.FloorToInt(vector3.y - 2f);
		iGUIHelper.CheckDeltaPositionForSmallVaules(ref zero, Vector2.zero);
		image.setPosition(zero);
		image.container.refreshRect();
		return vector3;
	}

	/// <summary>
	/// Unlike FitToUVRect, this multiplies the current scale and can also enlarge. When the scaled
	/// sub-rect is smaller on either axis than the smaller of the image and screen sizes, it grows
	/// to fill that box while keeping its aspect ratio.
	/// </summary>
	public Vector2 FitToUVRect2(Rect uvRect)
	{
		Vector2 vector = new Vector2(image.image.width, image.image.height);
		Vector2 vector2 = new Vector2(aux.UnityHelpers.ui3ScreenWidth, aux.UnityHelpers.ui3ScreenHeight);
		Vector2 vector3 = Vector2.Min(vector, vector2);
		Rect rect = new Rect(uvRect.x * vector.x, uvRect.y * vector.y, uvRect.width * vector.x, uvRect.height * vector.y);
		Vector2 vector4 = rect.size * image.scale.x;
		float newKoef = 1f;
		if (vector4.x > vector2.x || vector4.y > vector2.y)
		{
			float num = vector4.x / vector4.y;
			if (vector2.x / vector2.y > num)
			{
				newKoef = vector2.y / vector4.y;
			}
			else
			{
				newKoef = vector2.x / vector4.x;
			}
		}
		else if (vector4.x < vector3.x || vector4.y < vector3.y)
		{
			float num2 = vector4.x / vector4.y;
			if (vector3.x / vector3.y > num2)
			{
				newKoef = vector3.y / vector4.y;
			}
			else
			{
				newKoef = vector3.x / vector4.x;
			}
		}
		image.scale *= newKoef;
		float x = image.scale.x;
		Vector2 vector5 = -rect.position * x;
		Vector2 vector6 = 0.5f * (x - 1f) * vector;
		Vector2 delta = vector4 * newKoef;
		delta *= RetinaSupport.uiDPIScale;
		Vector2 vector7 = vector5 + vector6;
		// Near a scale of 1 the values are rounded; otherwise they get the same floor and trims as
		// FitToUVRect.
		if (Mathf.Abs(x - 1f) < 0.001f)
		{
			vector7.x = Mathf.RoundToInt(vector7.x);
			vector7.y = Mathf.RoundToInt(vector7.y);
			delta.x = Mathf.RoundToInt(delta.x);
			delta.y = Mathf.RoundToInt(delta.y);
		}
		else
		{
			vector7.x = Mathf.FloorToInt(vector7.x - 1f);
			vector7.y = Mathf.FloorToInt(vector7.y - 1f);
			delta.x = Mathf.FloorToInt(delta.x - 2f);
			delta.y = Mathf.FloorToInt(delta.y - 2f);
		}
		iGUIHelper.CheckDeltaPositionForSmallVaules(ref vector7, Vector2.zero);
		image.setPosition(vector7);
		image.container.refreshRect();
		return delta;
	}

	public void FitTo(Vector2 holderSize)
	{
		FitTo(holderSize, Vector2.zero);
	}

	public void FitTo(Vector2 holderSize, Vector2 offset)
	{
		// A holder smaller than 1 unit on either axis leaves the image untouched.
		if (!(holderSize.x < 1f) && !(holderSize.y < 1f))
		{
			float num = 1f;
			Vector2 vector = new Vector2(image.image.width, image.image.height);
			Vector2 zero = Vector2.zero;
			if (vector.x > holderSize.x || vector.y > holderSize.y)
			{
				float num2 = vector.x / vector.y;
				if (holderSize.x / holderSize.y > num2)
				{
					num = holderSize.y / vector.y;
				}
				else
				{
					num = holderSize.x / vector.x;
				}
			}
			image.scale = new Vector2(num, num);
			// Centring uses the unscaled size, which works because scaling pivots about the
			// centre. For example, a 200x100 image in a 100x100 holder gets a scale of 0.5 and a
			// position of (-50,0), so it shows as 100x50 centred in the holder.
			zero = (holderSize - vector) * 0.5f;
			iGUIHelper.CheckDeltaPositionForSmallVaules(ref zero, Vector2.zero);
			image.setPosition(offset + zero);
			image.container.refreshRect();
		}
	}

	public void CheckForBetterHorisontalPosition(float xMin, float xMax)
	{
		Rect rect = GetRect();
		float num = CheckForBetterHorisontalPosition(xMin, xMax, rect.xMin, rect.xMax);
		if (num != 0f)
		{
			Vector2 vector = new Vector2(image.positionAndSize.x + num, image.positionAndSize.y);
			iGUIHelper.CheckDeltaPositionForSmallVaules(ref vector, Vector2.zero);
			image.setPosition(vector);
			image.container.refreshRect();
		}
	}

	/// <summary>
	/// Returns an x shift that moves the span toward the side that has room, by the smaller of the
	/// two gaps. If both gaps have the same sign, the result is 0. For example, bounds 0..100 and a
	/// span of 20..130 give a=-30 and b=20, so the result is -20. Mathf.Sign(0) is 1, so a zero gap
	/// counts as positive.
	/// </summary>
	public static float CheckForBetterHorisontalPosition(float xMin, float xMax, float currentXMin, float currentXMax)
	{
		float a = xMax - currentXMax;
		float b = currentXMin - xMin;
		if (Mathf.Sign(a) == Mathf.Sign(b))
		{
			return 0f;
		}
		return Mathf.Sign(a) * Mathf.Min(Mathf.Abs(a), Mathf.Abs(b));
	}

	/// <summary>
	/// Snaps each coordinate lying in [-2,2] to 2, -2 or 0 according to the sign of delta on that
	/// axis.
	/// </summary>
	private Vector2 checkPositionForSmallVaules(Vector2 pos, Vector2 delta)
	{
		if (pos.x >= -2f && pos.x <= 2f)
		{
			if (delta.x > 0f)
			{
				pos.x = 2f;
			}
			else if (delta.x < 0f)
			{
				pos.x = -2f;
			}
			else
			{
				pos.x = 0f;
			}
		}
		if (pos.y >= -2f && pos.y <= 2f)
		{
			if (delta.y > 0f)
			{
				pos.y = 2f;
			}
			else if (delta.y < 0f)
			{
				pos.y = -2f;
			}
			else
			{
				pos.y = 0f;
			}
		}
		return pos;
	}

	public Rect GetRect()
	{
		return new Rect(GetImgPosition(), GetImgSize());
	}

	public ImgProps GetProps()
	{
		return new ImgProps(image.positionAndSize.position, image.scale.x, image.container.getAbsoluteRectNonScaled().position);
	}

	public bool ZoomGesture(Vector2 center, float value)
	{
		// The y coordinate is flipped against the UI screen height to match the image's axis. A
		// pinch delta becomes a scale factor, so 0.1 becomes 1.1.
		center.y = (float)aux.UnityHelpers.ui3ScreenHeight - center.y;
		Zoom(center, value + 1f);
		return true;
	}

	public bool Wheel(Vector2 center, float value)
	{
		center.y = (float)aux.UnityHelpers.ui3ScreenHeight - center.y;
		if (value > 0f)
		{
			Zoom(center, zoomKf);
		}
		else
		{
			Zoom(center, 1f / zoomKf);
		}
		return true;
	}

	public void ZoomIn()
	{
		Vector2 mousePosInPicCoords = GetImgPosition() + GetImgSize() * 0.5f;
		Zoom(mousePosInPicCoords, zoomKf);
	}

	public void ZoomOut()
	{
		Vector2 mousePosInPicCoords = GetImgPosition() + GetImgSize() * 0.5f;
		Zoom(mousePosInPicCoords, 1f / zoomKf);
	}

	/// <summary>
	/// For example, a position of 0, a size of 200 and a scale of 0.5 give a visible left edge at
	/// 50.
	/// </summary>
	private Vector2 GetImgPosition()
	{
		Rect positionAndSize = image.positionAndSize;
		Vector2 b = (1f - image.scale.x) * positionAndSize.size * 0.5f;
		return positionAndSize.position + b;
	}

	private Vector2 GetImgSize()
	{
		return image.positionAndSize.size * image.scale.x;
	}

	private void DeltaImgPosition(Vector2 delta)
	{
		Vector2 vector = image.positionAndSize.position + delta;
		iGUIHelper.CheckDeltaPositionForSmallVaules(ref vector, delta);
		image.setPosition(vector);
	}

	/// <summary>
	/// The factor is clamped so the scale stays within [0.2, 50], and the image is then shifted so
	/// the point under the pointer stays fixed. For example, with a visible start of 0, a size of
	/// 100, a point at 20 and a factor of 2, delta is 20 - 40 + 50 = 30. The new visible start is
	/// then -50 + 30 = -20, which keeps the point at 20.
	/// </summary>
	private void Zoom(Vector2 mousePosInPicCoords, float value)
	{
		float num = image.scale.x * value;
		if (num > maxZoom)
		{
			value = maxZoom / image.scale.x;
		}
		else if (num < minZoom)
		{
			value = minZoom / image.scale.x;
		}
		Vector2 a = mousePosInPicCoords - GetImgPosition();
		Vector2 b = a * value;
		Vector2 b2 = 0.5f * (1f - value) * GetImgSize();
		Vector2 delta = a - b - b2;
		image.scale *= value;
		DeltaImgPosition(delta);
		image.container.refreshRect();
	}

	public bool Click(Vector2 mouse)
	{
		return true;
	}

	public bool DoubleClick(Vector2 mouse)
	{
		if (this.OnDoubleClick != null)
		{
			this.OnDoubleClick();
		}
		return true;
	}

	public bool Press(Vector2 mouse)
	{
		CursorManager.SetCursor(CursorManager.CURSOR.eHAND_HOLD);
		return true;
	}

	public bool Hover(Vector2 mouse)
	{
		CursorManager.SetCursor(CursorManager.CURSOR.eHAND);
		return true;
	}

	public bool DragStart(Vector2 mouseFrom, Vector2 delta)
	{
		Drag(mouseFrom, delta);
		return true;
	}

	public void Drag(Vector2 mouseFrom, Vector2 delta)
	{
		// The y movement is negated because the image's y axis runs opposite to input y.
		delta.y = 0f - delta.y;
		DeltaImgPosition(delta);
	}

	public void FinishDrag()
	{
	}
}
