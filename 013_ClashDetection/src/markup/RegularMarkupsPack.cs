/*
 * Markup pack over a given list. Unpack ignores the sheet size and returns the very list it was
 * built with, so callers share it. Vector unpacking goes through MarkupHelper.
 */
using System.Collections.Generic;
using aux;
using UnityEngine;

namespace markup
{
	public class RegularMarkupsPack : IMarkupsPack, IVectorPack
	{
		private List<IRawData> markups;
		public RegularMarkupsPack(List<IRawData> markups)
		{
			this.markups = markups;
		}

		List<IRawData> IMarkupsPack.Unpack(Vector2 sheetSize)
		{
			return markups;
		}

		List<VectorDocumentProcessor.MarkupData> IVectorPack.UnpackVector(Vector2 extents)
		{
			return MarkupHelper.UnpackVector(this, extents);
		}
	}
}
