using System.Collections.Generic;
using static VectorDocumentProcessor;
using UnityEngine;
using GalnotroNs;

namespace markup
{
	// for receiving vim data 
	public interface IVectorPack
	{
		/// <summary>
		/// Unpacks vector markup data for the given extents.
		/// </summary>
		List<MarkupData> UnpackVector(Vector2 extents);
	}

	/// <summary>
	/// Renderable markup that manages its own parts in a texture holder.
	/// </summary>
	public interface IDrawbleMarkup
	{
		/// <summary>
		/// for render.
		/// List of markup elements (like color fill geometry and/or texts and/or other stuff)
		/// </summary>
		List<MarkupData> GetRenderData();

		/// <summary>
		/// Called when textureHolder should draw this IMarkup and save it in corresponding array in suitable coordinates.
		/// </summary>
		/// <returns>Update success</returns>
		bool UpdateIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView);

		/// <summary>
		/// Change draw order  - USE LAYERS AS PARTS WILL BE DESTROYED!!!
		/// </summary>
		bool ChangeMarkupLayerIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView, int layer);

		/// <summary>
		/// Removes this markup's parts from the holder.
		/// </summary>
		void RemoveMarkupPartsIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView);
		
		/// <summary>
		/// For texts only. Should return null if no text elements are presented, otherwise it should return drawable part with text draw type.
		/// If text was changed and text extents should be recalculated, markup should return ref to this part.
		/// </summary>
		IVectorMarkupDrawablePart TextExtentsPart_ToUpdate();
		bool IsTextElement();

		/// <summary>
		/// Receives the measured text size after the extents have been recalculated.
		/// </summary>
		void RefreshWithTextExtents(float tWidth, float tHeight);

		/// <summary>
		/// Bounds in markup coordinates.
		/// </summary>
		Rect GetBounds();

		/// <summary>
		/// Render flags: one asks for the shape to be rebuilt, the other records that the shape
		/// changed.
		/// </summary>
		bool UpdateRenderShape { get; set; }
		bool renderShapeChanged { get; set; }

		/// <summary>
		/// Called before each render.
		/// </summary>
		void OnBeforeRender();
		void ChangeImageSize(Vector2 size);

		bool IsClicked(Vector2 pos);
		void ClearView();

		/// <summary>
		/// Number of parts the markup draws.
		/// </summary>
		int partsCount { get; }
		
		Vector2 imgSize { get; }

		/// <summary>
		/// Can be used to not erase selection and other stuff but refresh texture after a bit
		/// </summary>
		bool selectionChanged { get; set; }

		IRawData Convert2Raw();

	}

	/// <summary>
	/// Markup that is both selectable and draggable.
	/// </summary>
	public interface IDraggableAndSelectableMarkup
		: ISelectableMarkup
		  , IDraggableMarkup
	{
	}
	
    
	/// <summary>
	/// Hover test that takes a mouse position already transformed to local coordinates.
	/// </summary>
	public interface IHoverable {
		bool IsMouseTrasformedOverMarkup(Vector2 mouseTransformed);
	}
}
