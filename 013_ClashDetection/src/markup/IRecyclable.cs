/*
 * Single-method contract for objects that can be recycled.
 */
using UnityEngine;
using static VectorDocumentProcessor;

namespace  markup
{
	public interface IRecyclable
	{
		void Recycle();
	}
}
