/*
 * Presents a pin as a drawable markup by keeping its raw pin data and a polygon shape generated
 * from that data. Hit tests, bounds, rendering and view updates are delegated to the polygon.
 * Changing visibility or pin size writes to the data and regenerates the polygon, carrying over
 * the old shape's ID and size. Moving updates both the data position and the polygon, and
 * Convert2Raw turns the data back into raw form through the converter passed to the constructor.
 */
using UnityEngine;
using vim;
using aux;
using System;
using System.Collections.Generic;
using GalnotroNs;
using Vector2 = UnityEngine.Vector2;

namespace markup
{
	public class PinShape : IDrawbleMarkup
    {
		public bool UpdateRenderShape { get { return polyline.UpdateRenderShape; } set { polyline.UpdateRenderShape = value; } }
		public bool renderShapeChanged { get { return polyline.renderShapeChanged; } set { polyline.renderShapeChanged = value; } }

		public int partsCount { get { return polyline.partsCount; } }

		public Vector2 imgSize { get { return polyline.imgSize; } }

		public bool selectionChanged { get { return polyline.selectionChanged; } set { polyline.selectionChanged = value; } }

		public Vector2 Position { get { return data.pos; } }

		PolygonMarkupData polyline;
		RegularPinMarkupRaw.MarkupData data;

		public Edge[] PolygonEdges { get { return polyline.polygon.edges; } }

		public bool Visible
		{
			get
			{
				return data.visible;
			}
			set
			{
				data.visible = value;
				FullShapeRefreshFromData();
			}
		}
		public float PinSize
		{
			get
			{
				return data.scale;
			}
			set
			{
				data.scale = value;
				FullShapeRefreshFromData();
			}
		}

		private Func<RegularPinMarkupRaw.MarkupData, IRawData> Converter2Raw;

		public PinShape(RegularPinMarkupRaw.MarkupData data,
		Func<RegularPinMarkupRaw.MarkupData, IRawData> Converter2Raw)
		{
			this.data = data;
			polyline = MarkupHelper.CreatePinShape(data);
			this.Converter2Raw = Converter2Raw;
            // A missing converter is only logged; construction still completes.
            if (Converter2Raw == null)
            {
				Debug.LogError("Converter2Raw == null not supported");
            }
		}

		/// <summary>
		/// Regenerates the polygon from the data, then copies the old polygon's ID and size onto
		/// it; the old polygon is dropped here and not cleared from any view.
		/// </summary>
		private void FullShapeRefreshFromData()
        {
			var oldPolyline = polyline;
			polyline = MarkupHelper.CreatePinShape(data);
            MarkupHelper.SetIDAndSizeFromOldShape(polyline,
				oldPolyline);
        }

		public IRawData Convert2Raw()
		{
			return Converter2Raw(data);
		}

		public Rect GetBounds()
		{
			return polyline.GetBounds();
		}

		/// <summary>
		/// Ignores data.visible; IsClicked adds that check.
		/// </summary>
		public bool IsClickedWithoutCheckForVisible(Vector2 pos)
		{
			return polyline.IsRectOrBoundsClicked(pos);
		}

		public bool IsClicked(Vector2 pos)
		{
            return data.visible && IsClickedWithoutCheckForVisible(pos);
		}

		public void Move(Vector2 offset)
		{
			// The data and the polygon move together, so a later rebuild from the data lands where
			// the polygon already is.
			data.pos += offset;
			polyline.Move(offset);
		}

		public void SetPosition(Vector2 pos)
        {
			// Moves by the difference: a target of (5,5) with the pin at (2,3) moves it by (3,2).
			var dif = pos - data.pos;
			Move(dif);
        }

		public Vector2 GetMassCenter()
		{
			Rect bounds = polyline.GetBounds();
			// Returns the bounds centre: bounds from (10,10) to
			// (30,20) give (20,15).
			return bounds.center;
		}

		public List<VectorDocumentProcessor.MarkupData> GetRenderData()
		{
			return polyline.GetRenderData();
		}

		public bool UpdateIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView)
		{
			return mupView.UpdateMarkup(holder, polyline);
		}

		public bool ChangeMarkupLayerIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView, int layer)
		{
			return mupView.ChangeMarkupLayer(holder, polyline, layer);
		}

		public void RemoveMarkupPartsIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView)
		{
			mupView.RemoveMarkup(holder, polyline);
		}

		public IVectorMarkupDrawablePart TextExtentsPart_ToUpdate()
		{
			return null;
		}
		public bool IsTextElement()
		{
			return false;
		}

		public void RefreshWithTextExtents(float tWidth, float tHeight)
		{ }

		public void OnBeforeRender()
		{
			polyline.OnBeforeRender();
		}

		public void ChangeImageSize(Vector2 size)
		{
			polyline.ChangeImageSize(size);
		}

        public void ClearView()
        {
			polyline.ClearView();
        }
	}
}
