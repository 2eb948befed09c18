/*
 * Spawns selection lines, handles, snaps and ruler snaps, and gives the initial image size and
 * width.
 */
using UnityEngine;

namespace markup {
	public interface IUIData {
		ISelectionLine SpawnLine();
		ISelectionHandle SpawnHandle();
		ISnap SpawnSnap();
		SnappingSheetHandle5 SpawnRulerSnap();
		Vector2 initialImgSize { get; }
		float initialWidthPoints { get; }
	}
}
