/*
 * Groups several single shapes into one markup and passes each operation on to every part in list
 * order. A flag reads true if any part has it set, and setting a flag writes it to all parts. Part
 * i gets layer base plus i, and removal walks the parts in reverse.
 */
using System.Collections.Generic;
using UnityEngine;
using GalnotroNs;

namespace markup
{
	#region VIEW DATA

	public class CompositeShape
	{
		protected List<SingleShapeData> parts;

		private int _partsCount = 0;
		public int partsCount
		{
			get
			{
				return _partsCount;
			}
		}

		public CompositeShape(List<SingleShapeData> parts)
		{
			// The list is copied, so later changes to the caller's list do not affect this shape;
			// the part objects themselves are shared.
			this.parts = new List<SingleShapeData>(parts);
			_partsCount = 0;
			foreach(var part in parts)
			{
				// The total sums each part's own partsCount, so it counts sub-parts rather than
				// list entries, and it is fixed at construction.
				_partsCount += part.partsCount;
			}
		}

		public bool UpdateRenderShape
		{
			get { return parts.Exists(p => p.UpdateRenderShape); }
			set { parts.ForEach(p => p.UpdateRenderShape = value); }
		}

		public bool renderShapeChanged
		{
			get { return parts.Exists(p => p.renderShapeChanged); }
			set { parts.ForEach(p => p.renderShapeChanged = value); }
		}

		public bool selectionChanged
		{
			get { return parts.Exists(p => p.selectionChanged); }
			set { parts.ForEach(p => p.selectionChanged = value); }
		}

		public Vector2 imgSize
		{
			// Reads the first part only, so the list must not be empty.
			get { return parts[0].imgSize; }	
		}

		public bool ChangeMarkupLayerIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView, int layer)
		{
			bool changed = true;
			for(int i = 0 ; i < parts.Count; i++)
			{
				// Every part is processed even after one fails, and the result is true only if all
				// succeed. For example, layer 5 with three parts uses layers 5, 6 and 7.
				changed &= mupView.ChangeMarkupLayer(holder, parts[i], layer + i);
			}
			return changed;
		}

		public bool UpdateIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView)
		{
			bool updated = true;
			for(int i = 0; i < parts.Count; i++)
			{
				updated &= mupView.UpdateMarkup(holder, parts[i]);
			}	
			return updated;
		}

		public List<VectorDocumentProcessor.MarkupData> GetRenderData()
		{
			List<VectorDocumentProcessor.MarkupData> result = new List<VectorDocumentProcessor.MarkupData>();
			for(int i = 0; i < parts.Count; i++)
			{
				result.AddRange(parts[i].GetRenderData());
			}
			return result;
		}

		public void RemoveMarkupPartsIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView)
		{
			for(int i = parts.Count - 1 ; i >= 0; i--)
			{
				mupView.RemoveMarkup(holder, parts[i]);
			}
		}

		public void RefreshWithTextExtents(float tWidth, float tHeight)
		{
			parts.ForEach(p => p.RefreshWithTextExtents(tWidth, tHeight));
		}

		public void OnBeforeRender()
		{
			parts.ForEach(p => p.OnBeforeRender());
		}

		public void ChangeImageSize(Vector2 size)
		{
			parts.ForEach(p => p.ChangeImageSize(size));
		}

		public void ClearView()
		{
			parts.ForEach(p => p.ClearView());
		}
	}

	#endregion

}
