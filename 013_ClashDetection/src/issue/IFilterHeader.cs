/*
 * Drawable filter header of custom height that exposes a caption.
 */
using UnityEngine;

namespace issue
{
	namespace filter
	{
		public interface IFilterHeader : ui6.IDrawableCustomHeight  {
            string Caption { get; }
        }
	}
}
