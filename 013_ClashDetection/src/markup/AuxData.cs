/*
 * Supplies the iGUI markup views with their on-screen editing pieces. Selection lines, handles and
 * snap markers are spawned through ObjectPool from the given prefabs and parented under the
 * markups container's transform. Line and snap panels come back wrapped in MarkupSelectionLine and
 * MarkupSnap, and handles come back as spawned. The initial size properties report the public
 * imgSize and widthPoints fields, which callers may overwrite.
 */
using iGUI;
using static ObjectPool;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

namespace markup
{
	public class AuxData : IUIData
	{
		private iGUIPanel linePrefab, snapPrefab;
		private MarkupHandle handlePrefab;
		private Transform markupsContainer;
		public Vector2 imgSize = Vector2.one;
		public float widthPoints = 1000f;

		public AuxData(iGUIContainer markupsContainer, iGUIPanel linePrefab, MarkupHandle handlePrefab, iGUIPanel snapPrefab)
		{
			this.markupsContainer = markupsContainer.gameObject.transform;
			this.linePrefab = linePrefab;
			this.handlePrefab = handlePrefab;
			this.snapPrefab = snapPrefab;
		}

		public ISnap SpawnSnap()
		{
			return new MarkupSnap(snapPrefab.Spawn(markupsContainer));
		}

		public ISelectionLine SpawnLine()
		{
			return new MarkupSelectionLine(linePrefab.Spawn(markupsContainer));
		}

		public ISelectionHandle SpawnHandle()
		{
			return handlePrefab.Spawn(markupsContainer);
		}

		/// <summary>
		/// The iGUI markup views have no ruler snapping handle (the sheet measurements draw on MarkupUIData5).
		/// </summary>
		public SnappingSheetHandle5 SpawnRulerSnap()
		{
			return null;
		}

		public Vector2 initialImgSize { get { return imgSize; } }
		public float initialWidthPoints { get { return widthPoints; } }
	}
}
