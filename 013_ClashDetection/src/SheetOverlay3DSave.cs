/*
 * Records the visible sheet overlay by sheet guid, viewport id and position while a plane cut is
 * present, and returns null otherwise. Restore resolves those ids again.
 */
using UnityEngine;
using static ralveto.Project;
using vim;
using Vector3 = UnityEngine.Vector3;

public class SheetOverlay3DSave
{
	string sheetGuid;
	string sheetViewPortId;
	Vector3 sheetPosition;

	public void Restore()
	{
		var sheetDoc = SheetsHelper.GetSheetDocByUnknownId(sheetGuid);
		// A missing or removed sheet, or a viewport id no longer found, leaves the scene
		// unchanged.
		if (sheetDoc != null && (sheetDoc.sheet != null) && !sheetDoc.removed)
		{
			var viewPort = SheetsHelper.GetViewPort(sheetDoc.sheet, sheetViewPortId);
			if (viewPort != null)
			{
				aux.Singleton<SceneSheet>.Instance.SetSheet(sheetDoc, viewPort, sheetPosition, false);
			}
		}
	}

	public static SheetOverlay3DSave GetCurrent()
	{
		SheetOverlay3DSave sheetOverlay3DSave;
		var sceneSheet = aux.Singleton<SceneSheet>.Instance;
		if (SceneBuilder.IsPlaneCutPresentProp.Value && sceneSheet.IsVisible())
		{
			SSheet sheet = sceneSheet.currentSSheet;
			SViewPort viewPort = sceneSheet.sheetPort;
			sheetOverlay3DSave = new SheetOverlay3DSave();
			sheetOverlay3DSave.sheetGuid = sheet.guid;
			sheetOverlay3DSave.sheetViewPortId = viewPort.Id;
			sheetOverlay3DSave.sheetPosition = sceneSheet.GetSheetContainer().position;
		}
		else
		{
			sheetOverlay3DSave = null;
		}
		return sheetOverlay3DSave;
    }
}
