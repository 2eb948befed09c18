/*
 * Markup pack with no content: Unpack returns a new empty list on each call, and vector unpacking
 * is handed to MarkupHelper with this pack.
 */
using System.Collections.Generic;
using aux;
using UnityEngine;

namespace markup
{
	public class EmptyMarkupsPack : IMarkupsPack, IVectorPack
	{
		List<IRawData> IMarkupsPack.Unpack(Vector2 sheetSize)
		{
			return new List<IRawData>();
		}

		List<VectorDocumentProcessor.MarkupData> IVectorPack.UnpackVector(Vector2 extents)
		{
			return MarkupHelper.UnpackVector(this, extents);
		}
	}
}
