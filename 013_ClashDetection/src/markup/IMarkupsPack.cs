/*
 * Vector pack that also unpacks into raw markup data for a given sheet size.
 */
using System.Collections.Generic;
using UnityEngine;
using static VectorDocumentProcessor;

namespace markup
{
	public interface IMarkupsPack : IVectorPack
	{
		List<IRawData> Unpack(Vector2 sheetSize);
	}
}
