/*
 * A Unity component that holds scene references to the parts of the full sheet view: the canvas,
 * the sheet presenter parent and prefab, two markup drawers, and the sheet tools for revisions,
 * comparison, measurement, links, text markups, ports, 3D jumps, issue pins and overlay buttons.
 * Only the fields are shown here, with no behaviour of its own.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using application.logic;
using async;
using ralveto;
using aux;
using issue.filter;
using markup;
using project;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using Project = ralveto.Project;

public class SheetFullView5 : MonoBehaviour
{
	/// <summary>
	/// Each field is public and serialized, so it can be set in the Unity inspector or by other
	/// scripts.
	/// </summary>
	[SerializeField] public Canvas canvas;

	[SerializeField] public Transform sheetPresenterParent;
	[SerializeField] public AnySheetPresenterUI sheetPresenterPrefab;

	[SerializeField] public MarkupShapeDrawer5 markupsOpaqueView5;		// There are 2 MarkupShapeDrawers: one for markups
	[SerializeField] public MarkupShapeDrawer5 markupsTransparentView5;	// which are rendered over sheet, and another which are rendered below.

	[SerializeField] public SelectSheetAndRevisionUI selectSheetAndRevisionUI;
	[SerializeField] public SheetCompareControlsUI sheetCompareControlsUI;
	[SerializeField] public SheetMeasurement sheetMeasurement;
	[SerializeField] public Sheet2SheetLinks sheet2sheetLinks;
	[SerializeField] public FTSTextMarkups ftsTextMarkups;
	[SerializeField] public CreateSheetPortManager createSheetPortManager;
	[SerializeField] public SheetJumpTo3D jumpTo3dManager;
	[SerializeField] public SheetIssuePins issuePins;
	[SerializeField] public OverlayTo3DButtons overlayButtons;
}
