using UnityEngine;
using System;
using link;
using markup;
using aux;
using vim;
using ui6;
using Vector2 = UnityEngine.Vector2;

namespace link
{
// custom callout, bubble link markup class
public class LinkBubble
{
	markup.RectMarkupData circle, textDetail, textSheet;
	markup.ArrowMarkupData line, callout;
	float lineThickness;


	public LinkBubble (float widthPoints)
	{
		// Converts 0.7 points into model units through widthPoints; widthPoints 0 gives an
		// infinite value.
		lineThickness = 0.7f / widthPoints; // line width in model space units
	}

	/// <summary>
	/// Circle of diameter size with a horizontal divider; detail text sits 0.2 size above the
	/// center, sheet text 0.2 size below, each 0.25 size high. Sheet text may be twice as wide as
	/// the circle.
	/// </summary>
	void SetPosition (Vector2 position, float size,  Vector2? calloutPoint)
	{
		circle.SetPosition (position, new Vector2 (size,size), 0);
		line.SetPosition (new Vector2( position.x - size * 0.5f, position.y), new Vector2 (position.x + size * 0.5f, position.y));
		// both texts are offset from center, relative to circle size.
		textDetail.textSize = size * 0.25f;
		textSheet.textSize = size * 0.25f;
		textDetail.SetPosition (new Vector2( position.x, position.y + size * 0.2f), new Vector2 (size * 1.0f, size * 0.4f), 0);
		textSheet.SetPosition (new Vector2( position.x, position.y - size * 0.2f), new Vector2 (size * 2.0f, size * 0.4f), 0);
		if(calloutPoint.HasValue)
		{
			// The callout starts on the circle edge toward the target point; if that point equals
			// the center, the direction has zero length and the start stays at the center.
			Vector2 dir = calloutPoint.Value - position;
			dir.Normalize ();
			callout.SetPosition (position + dir * size * 0.5f, calloutPoint.Value);

		}
	}

	/// <summary>
	/// Fresh markup objects are made on each add, so ones already handed to the owner are never
	/// changed in place.
	/// </summary>
	void Rebuild ()
	{
		callout = ArrowMarkupData.CreateDummy ();
		callout.eArrowStart = ArrowheadTypeEnum.None;
		callout.eArrowEnd = ArrowheadTypeEnum.None;
		callout.eStrokeColor = ColorTypeEnum.Blue;
		callout.eStrokeType = LineTypeEnum.Type1;
		callout.strokeThickness = lineThickness;

		circle = RectMarkupData.CreateDummy (eRectType.ELLIPSE);
		circle.eFillColor = ColorTypeEnum.White;
		circle.eStrokeColor = ColorTypeEnum.Blue;
		circle.eStrokeType = LineTypeEnum.Type1;
		circle.eOpacity = OpacityTypeEnum.Opacity100;
		circle.strokeThickness = lineThickness;

		line = ArrowMarkupData.CreateDummy ();
		line.eArrowStart = ArrowheadTypeEnum.None;
		line.eArrowEnd = ArrowheadTypeEnum.None;
		line.eStrokeColor = ColorTypeEnum.Blue;
		line.eStrokeType = LineTypeEnum.Type1;
		line.strokeThickness = lineThickness;


		textDetail = new TextBoxZeroMarginsData (Vector2.zero, Vector2.zero, 0);
		textDetail.eOpacity = OpacityTypeEnum.None;
		textDetail.eFillColor = ColorTypeEnum.Yellow;
		textDetail.eTextColor = ColorTypeEnum.Blue;
		textDetail.eStrokeType = LineTypeEnum.None;
		textDetail.textAlignment = TextAlignmentEnum.Center;

		textSheet = new TextBoxZeroMarginsData (Vector2.zero, Vector2.zero, 0);
		textSheet.eOpacity = OpacityTypeEnum.None;
		textSheet.eFillColor = ColorTypeEnum.Yellow;
		textSheet.eTextColor = ColorTypeEnum.Blue;
		textSheet.eStrokeType = LineTypeEnum.None;
		textSheet.textAlignment = TextAlignmentEnum.Center;
	}

	public void AddMarkup (Sheet2SheetLinks owner, Vector2 position, Vector2? calloutPoint, string detailNumber, string sheetNumber)
	{
		// Old markup is removed before Rebuild replaces the references; in the other order the old
		// objects could no longer be removed.
		RemoveMarkup (owner);
		Rebuild ();
		textDetail.text = detailNumber;
		textSheet.text = sheetNumber;
		SetPosition (position, owner.SelectedBubbleSize, calloutPoint);

		// With no callout point, the callout is removed again in case it was never added.
		if(calloutPoint.HasValue)
			owner.AddMarkup (callout);
		else
			owner.RemoveMarkup (callout);
		
		owner.AddMarkup (circle);
		owner.AddMarkup (line);
		owner.AddMarkup (textDetail);
		owner.AddMarkup (textSheet);
	}
	public void RemoveMarkup(Sheet2SheetLinks owner)
	{
		owner.RemoveMarkup (callout);
		owner.RemoveMarkup (circle);
		owner.RemoveMarkup (line);
		owner.RemoveMarkup (textDetail);
		owner.RemoveMarkup (textSheet);
	}
	public bool Intersects(Vector2 pos)
	{
		// Hit test against a circle of radius size.x / 2, compared in squared distance, e.g. size
		// 4 gives radius squared 4.
		return (circle.position - pos).sqrMagnitude < circle.size.x * circle.size.x * 0.25f;
	}
} // LinkBubble


public class LinkToSheet
{
	public vim.SheetLink link;
	public vim.Vector3d referenceViewportOrigin;
	public markup.LinkMarkupData markup;
	public bool Intersects(Vector2 pos)
	{
		return markup.IsClicked (pos);
	}
	public void GetBubblePosition(Vector2 mousePos, out Vector2 pos, out Vector2? calloutPos)
	{
		markup.GetBubblePosition (mousePos, out pos, out calloutPos);
	}
} // LinkToSheet

//
// this gesture handler class allows this markup to behave like other custom markup gesture handlers
// there is a choice to pass or not the events to the next gesture handler that is active
public class Sheet2SheetLinksGestureHandler : IGestureHandler
{
	Sheet2SheetLinks owner;
	HoverBuffer hoverBuffer;

	// provided by owner sheet
	public Sheet2SheetLinksGestureHandler( Sheet2SheetLinks owner  )
	{
		this.owner = owner;
		hoverBuffer = new HoverBuffer (UpdateHoveringCursor);

	}

	public bool DoubleClick(Vector2 mouse )
	{
		return false;
	}
	public bool Click(Vector2 mouse )
	{
		// Clicks are handled only while the links are visible; otherwise they pass to the next
		// handler.
		return owner.Visible && owner.Click (mouse);

	}
	//
	// when mouse moved and not intercepted, return true from this code to consume this mouseover
	bool UpdateHoveringCursor(Vector2 mouse)
	{
		return owner.Visible && owner.UpdateHoveringCursor ( mouse );
	}

	//
	// This function returns true if this gesture handler has registered its press of the virtual mouse down event
	public virtual bool BlockMouseDown(Vector2 mouse)
	{
		return false;
	}

	//
	// called when the mouse wheel is rolled
	public virtual bool ZoomGesture(Vector2 center, float value)
	{
		return Wheel ( center, value );
	}
	public virtual bool Wheel(Vector2 center, float value)
	{
		return false;
	}

	// 
	// when you click the mouse, you stored mouseFrom, when you move the mouse, this is called with the new mouse position and the delta from the last drag event
	public virtual bool DragStart(Vector2 mouseFrom, Vector2 delta)
	{
		return false;
	}

	//
	// continue a drag ( this only gets called if drag start returned true 
	public virtual void Drag (Vector2 mouseFrom, Vector2 delta)
	{
	}

	//
	// called on mouse up
	public virtual void FinishDrag ()
	{
	}

	public bool Press(Vector2 mouse)
	{
		return hoverBuffer.Press (mouse);
	}

	public bool Hover(Vector2 mouse)
	{
		return hoverBuffer.Hover (mouse);
	}


} // Sheet2SheetLinksGestureHandler



/// <summary>
/// Text markup whose margins are forced to 0 after the base fills its render data, so bubble text
/// centers within its box.
/// </summary>
public class TextBoxZeroMarginsData : markup.RectMarkupData
{
	public TextBoxZeroMarginsData (Vector2 positionCenter, Vector2 pSize, float pRotation) : base (markup.eRectType.TEXT, positionCenter, pSize, pRotation)
	{
	}

	public override void UpdateRenderData (ref VectorDocumentProcessor.MarkupData data)
	{
		base.UpdateRenderData (ref data);
		data.textMargins = 0;
	}
} // TextBoxZeroMarginsData


}// namespace link
