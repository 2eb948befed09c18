// Stand-in for the iGUI asset (immediate-mode GUI framework for Unity): scaling helpers.
using UnityEngine;

namespace iGUI
{
	public static class iGUIUtil
	{
		/// <summary>Scales a point about a pivot.</summary>
		public static Vector2 scalePoint(Vector2 point, Vector2 pivot, float scale)
		{
			return pivot + (point - pivot) * scale;
		}

		/// <summary>Scales a rect about a pivot: its corner moves and its size grows by the factor.</summary>
		public static Rect scaleRect(Rect r, Vector2 pivot, float scale)
		{
			var position = scalePoint(r.position, pivot, scale);
			return new Rect(position.x, position.y, r.width * scale, r.height * scale);
		}
	}
}
