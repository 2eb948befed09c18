/*
 * Supplies the markup code with Unity UI elements by spawning prefabs under one of two containers:
 * lines under containerLines, and snaps, handles and ruler snaps under containerHandles. Line and
 * snap Images are wrapped in MarkupSelectionLine5 and MarkupSnap5, while the handle prefab is
 * returned directly because it already implements ISelectionHandle.
 */
using aux;
using markup;
using UnityEngine;
using UnityEngine.UI;

public class MarkupUIData5 : IUIData
{
	private Image linePrefab;

	private MarkupHandle5 handlePrefab;

	private Image snapPrefab;

	private SnappingSheetHandle5 snappingSheetHandle;

	private Transform containerLines;

	private Transform containerHandles;

	/// <summary>
	/// initialImgSize and initialWidthPoints return these public fields, so changes made after
	/// construction show through; the defaults are (1,1) and 1000.
	/// </summary>
	public Vector2 imgSize = Vector2.one;

	public float widthPoints = 1000f;

	public Vector2 initialImgSize
	{
		get
		{
			return imgSize;
		}
	}

	public float initialWidthPoints
	{
		get
		{
			return widthPoints;
		}
	}

	public MarkupUIData5(Transform containerLines, Image linePrefab, Transform containerHandles, MarkupHandle5 handlePrefab, Image snapPrefab, SnappingSheetHandle5 snappingSheetHandle)
	{
		this.containerLines = containerLines;
		this.containerHandles = containerHandles;
		this.linePrefab = linePrefab;
		this.handlePrefab = handlePrefab;
		this.snapPrefab = snapPrefab;
		this.snappingSheetHandle = snappingSheetHandle;
	}

	public ISnap SpawnSnap()
	{
		return new MarkupSnap5(snapPrefab.Spawn(containerHandles));
	}

	public ISelectionLine SpawnLine()
	{
		return new MarkupSelectionLine5(linePrefab.Spawn(containerLines));
	}

	public ISelectionHandle SpawnHandle()
	{
		return handlePrefab.Spawn(containerHandles);
	}

	public SnappingSheetHandle5 SpawnRulerSnap()
	{
		return snappingSheetHandle.Spawn(containerHandles);
	}
}
