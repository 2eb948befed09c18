/*
 * Snapshots and restores the section cut. GetCurrent records either the single clipping plane with
 * its sheet overlay or the six box planes, and returns null when no section clipping is on.
 * Restore(save) reapplies a snapshot, and a null save clears the section.
 */
using System.Collections.Generic;
using UnityEngine;
using static ralveto.Project;
using vim;
using Vector3 = UnityEngine.Vector3;

public class SectionCutSave
{
	bool sheetVisible;
	List<Plane> planes = new List<Plane>();
	Sheet sheetDoc;
	SViewPort sheetPort;
	Vector3 sheetPos;

	/// <summary>
	/// Does nothing without a SceneBuilder instance or with a plane count other than 1 or 6.
	/// </summary>
	void Restore()
	{
		if (SceneBuilder.Instance != null && planes.Count == 1)
		{
			aux.Singleton<SectionPlaneModel>.Instance.SetSectionPlane(planes[0], Vector3.zero);
			// The sheet is restored only if it was captured and not removed since; otherwise the
			// sheet is cleared and the plane stays.
			if ((sheetDoc != null) && (sheetPort != null) && !sheetDoc.removed)
			{
				SceneSheet instance = aux.Singleton<SceneSheet>.Instance;
				instance.SetSheet(sheetDoc, sheetPort, sheetPos, false);
				aux.Singleton<SceneSheet>.Instance.SetSheetVisible(sheetVisible);
				return;
			}
			aux.Singleton<SceneSheet>.Instance.Clear();
		}
		else if (SceneBuilder.Instance != null && planes.Count == 6)
		{
			aux.Singleton<SceneSheet>.Instance.Clear();
			// Each pair of planes gives the first one's negated normal and both negated distances.
			aux.Singleton<SectionBoxModel>.Instance.SetSectionBox(-planes[0].normal, -planes[0].distance, -planes[1].distance, -planes[2].normal, -planes[2].distance, -planes[3].distance, -planes[4].normal, -planes[4].distance, -planes[5].distance, false);
		}
	}

	public static void ClearSection()
	{
		aux.Singleton<SceneSheet>.Instance.Clear();
		SceneBuilder.Instance?.DisableClipping(false);
	}

	public static SectionCutSave GetCurrent()
	{
		SectionCutSave sectionCutSave = null;
		var sceneBuilder = SceneBuilder.Instance;
		if (sceneBuilder != null && sceneBuilder.Clipping && sceneBuilder.IsSectionClipping)
		{
			sectionCutSave = new SectionCutSave();
			if (sceneBuilder.IsClippingCube)
			{
				var plane = sceneBuilder.clippingBoxPlanes;
				sectionCutSave.planes.AddRange(plane);
			}
			else
			{
				sectionCutSave.planes.Add(sceneBuilder.ClippingPlane);
				SceneSheet instance = aux.Singleton<SceneSheet>.Instance;
				if (instance.IsActive())
				{
					sectionCutSave.sheetVisible = instance.IsVisible();
					sectionCutSave.sheetDoc = instance.currentSheetDoc;
					sectionCutSave.sheetPort = instance.sheetPort;
					sectionCutSave.sheetPos = instance.GetSheetContainer().position;
				}
			}
		}

		return sectionCutSave;
	}

	public static void Restore(SectionCutSave cutSave)
	{
		if (cutSave != null)
		{
			cutSave.Restore();
		}
		else
		{
			ClearSection();
		}
	}
}
