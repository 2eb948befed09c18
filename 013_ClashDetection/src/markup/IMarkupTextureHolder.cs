/*
 * Holds the markup texture and exposes the vector document view used for drawing.
 */
using markup;
using UnityEngine;
using static VectorDocumentProcessor;

namespace markup
{
	public interface IMarkupTextureHolder
	{
		void SetTexture(Texture2D texture);
		IVectorTexureView DrawWithVectorDocument { get; }
	}
}
