using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using link;
using markup;
using UnityEngine;
using static ralveto.Project;
using vim;
using Debug = UnityEngine.Debug;
using Vector2 = UnityEngine.Vector2;

/// <summary>
/// Manages markup links between sheets, setting an own markup type 
/// that draws on a sheet view, updating highlighted links when the mouse hovers over them.
/// Opens a bubble over the sheet view with details about the linked view. 
/// Upon clicking on the link, opens the linked sheet.
/// </summary>
public class Sheet2SheetLinks : MarkupShapeDrawer5Base<SingleShapeData>
{
	/// <summary>
	/// One entry per drawn link marker, so a Detail link adds two entries and a Column or AreaLabel
	/// link adds one per line; all of them point at the same SheetLink.
	/// </summary>
	private readonly List<LinkToSheet> linkList = new List<LinkToSheet>();
	private LinkToSheet preselectedLink;
	private LinkBubble linkBubble;
	private Sheet currentSheet;
	private ISheetView sheetView;
	private float widthPoints = 1000;

	/// <summary>
	/// Bubble sizes are fixed point sizes divided by the sheet width in points, giving
	/// sheet-relative units; for example, a 1000-point-wide sheet gives 24 / 1000 = 0.024.
	/// </summary>
	public float BubbleSize => 24 / widthPoints;
	public float SelectedBubbleSize => 36 / widthPoints;

	public Sheet2SheetLinksGestureHandler GestureHandler { get; private set; }

	public override bool Visible
	{
		get => base.Visible;
		set
		{
			// Clear any hover state before hiding, so a highlight, cursor or bubble from a hovered
			// link doesn't linger while the layer is hidden.
			if (!value && base.Visible)
			{
				PreselectLink(null, Vector2.zero);
			}

			base.Visible = value;
		}
	}

	/// <summary>
	/// A viewport matches only when the sheet number is equal, the discipline is None or is among
	/// the sheet's discipline flags, and some viewport has the same detail number.
	/// </summary>
	private static bool TryGetMatchingSheetViewportByLink(SSheet sheetData, SheetLink link, out SViewPort viewport)
	{
		if (sheetData.viewPorts != null && sheetData.number == link.sheetNumber)
		{
			if (link.discipline == SSheet.SheetDiscipline.None
				|| sheetData.discipline.HasFlag(link.discipline))
			{
				var detailNumber = link.detailNumber;
				viewport = sheetData.viewPorts.Find(item => item.detailNumber == detailNumber);
				return viewport != null;
			}
		}

		viewport = null;
		return false;
	}

	private static bool IsLinkValid(SheetLink link, List<Sheet> sheets)
	{
		if (string.IsNullOrEmpty(link.sheetNumber) || string.IsNullOrEmpty(link.detailNumber))
		{
			return false;
		}

		// A link is kept only if at least one loaded sheet can resolve it, so clicking never
		// searches an empty candidate list.
		return sheets.Any(sheet => sheet.sheet != null && TryGetMatchingSheetViewportByLink(sheet.sheet, link, out var unused));
	}

	private Vector2 MapPortUVToSheet(Vector2 pos, Vector2 Vmin, Vector2 Vmax, Rect portRect, float aspect)
	{
		// Map into [Vmin, Vmax], then map into the port rect UV
		pos = new Vector2(
						  (pos.x - Vmin.x) / (Vmax.x - Vmin.x),
						  (pos.y - Vmin.y) / (Vmax.y - Vmin.y));

		// Scale into the port's width and height, then shift by the port's offset on the sheet.
		// For example, a normalized (0.5, 0.5) in a port at (0.2, 0.1) sized (0.4, 0.2) maps to
		// (0.4, 0.2), before the aspect correction.
		pos = Vector2.Scale(pos, portRect.size) + portRect.position;

		// Correct for aspect ratio, since the engineering api doesn't know anything about it
		// and puts the markup the wrong offset in wide non-square textures,
		// like a viewport with a stair on wall 3.1(979) and orthogonal element
		pos.y *= aspect;

		return pos;
	}

	protected override void Awake()
	{
		base.Awake();
		GestureHandler = new Sheet2SheetLinksGestureHandler(this);
	}

	public void Open(Sheet sheetDoc, ISheetView psheetView)
	{
		if (sheetDoc?.sheet == null || psheetView == null)
		{
			Clear();
			return;
		}

		// Reopening the same sheet is a no-op, so markers are not rebuilt or added twice; Clear
		// resets currentSheet so that a later Open can rebuild them.
		if (sheetDoc == currentSheet)
		{
			return;
		}

		currentSheet = sheetDoc;
		sheetView = psheetView;
		// Read the width before the Refresh callback runs, because BubbleSize and the LinkBubble
		// both depend on it.
		widthPoints = psheetView.WidthInPoints;

		Refresh(() =>
				{
					var sheet = sheetDoc.sheet;
					// Add a bubble that *will be visible* only when hovering over a link
					linkBubble = new LinkBubble(widthPoints);

					var sheets = SheetsHelper.GetSheets();

					foreach (var port in sheet.viewPorts)
					{
						if(port.cropBox == null || port.links == null)
							continue;
						var rawRect = SheetsHelper.GetPortRectUV(sheet, port);
						SheetsHelper.GetPortMinMax_Units(port, out var portMin, out var portMax);

						// Port Min/Max are in Model Units, but Cropbox is in Local Units
						portMin /= port.cropBoxScale;
						// Dividing by cropBoxScale puts the port bounds in the same local units as
						// the link line ends, so the normalization in MapPortUVToSheet matches
						// them.
						portMax /= port.cropBoxScale;

						// Links UV start/end are in sheet coordinates origin, so adjust these accordingly
						// This portRect includes offset, which likely should be removed, because we don't really need it in local coordinates.
						// The offset and wh are both in sheet-local UV coordinates
						var aspect = SheetsHelper.GetAspect(currentImageRect);

						foreach (var link in port.links)
						{
							if (link.lines == null || link.lines.Count == 0)
							{
								Debug.LogWarning("SheetLink: null or 0 lines count");
								continue;
							}

							// Links whose target sheet or detail can't be found are skipped
							// silently, unlike links with no lines, which log a warning.
							if (!IsLinkValid(link, sheets))
							{
								continue;
							}

							switch (link.symbol)
							{
							case SheetLink.SymbolType.SectionElevation:
								{
									// Convert all lines to separate edges
									var edges = new Edge[link.lines.Count];
									for (var i = 0; i < link.lines.Count; i++)
									{
										var line = link.lines[i];

										var end0_local = MapPortUVToSheet(line.end0.toUnity2(), portMin, portMax, rawRect, aspect);
										var end1_local = MapPortUVToSheet(line.end1.toUnity2(), portMin, portMax, rawRect, aspect);

										edges[i] = new Edge(end0_local, end1_local);
									}

									var markupData = new LinkMarkupData(BubbleSize, edges, widthPoints);
									AddMarkup(markupData);

									// Multi-line symbols should use multiple lines and thicker lines,
									// but it only links between port ref and ref port (with only one hole/slot), so there's no point to bubble
									linkList.Add(new LinkToSheet
									{
										link = link,
										markup = markupData,
										referenceViewportOrigin = sheetDoc.transform.TransformPoint(port.cropBox.transform.Orig),
									});
									break;
								}

							case SheetLink.SymbolType.Level:
							case SheetLink.SymbolType.RectangleArea:
								{
									// Each line end0 becomes its own clickable point; end1 is
									// ignored for these symbol types.
									foreach (var line in link.lines)
									{
										var end0_local = MapPortUVToSheet(line.end0.toUnity2(), portMin, portMax, rawRect, aspect);
										var markupData = new LinkMarkupData(BubbleSize, end0_local, widthPoints);
										AddMarkup(markupData);

										linkList.Add(new LinkToSheet
										{
											link = link,
											markup = markupData,
											referenceViewportOrigin = sheetDoc.transform.TransformPoint(port.cropBox.transform.Orig),
										});
									}

									break;
								}

							case SheetLink.SymbolType.ElevationMarker:
								{
									// Only a warning is logged; lines[0] is still used and any
									// extra lines are ignored. The earlier null and empty check
									// makes the index safe.
									if (link.lines.Count != 1)
									{
										Debug.LogWarning($"SheetLink: Invalid line count for symbol {link.symbol}");
									}

									var refOrigin = sheetDoc.transform.TransformPoint(port.cropBox.transform.Orig);

									// There should be exactly 1
									var start = MapPortUVToSheet(link.lines[0].end0.toUnity2(), portMin, portMax, rawRect, aspect);
									var end = MapPortUVToSheet(link.lines[0].end1.toUnity2(), portMin, portMax, rawRect, aspect);

									// Normalize before shrinking to prevent possible division by 0
									var direction = (end - start).normalized;
									var increment = SelectedBubbleSize / 2;

									// Shorten both lines, the infobubble is attached to the area portion of the link
									start -= direction * increment;
									end += direction * increment;
									var markupDataStart = new LinkMarkupData(BubbleSize, start, widthPoints);
									AddMarkup(markupDataStart);

									linkList.Add(new LinkToSheet
									{
										link = link,
										markup = markupDataStart,
										referenceViewportOrigin = refOrigin,
									});

									var markupDataEnd = new LinkMarkupData(BubbleSize, end, widthPoints);
									AddMarkup(markupDataEnd);

									linkList.Add(new LinkToSheet
									{
										link = link,
										markup = markupDataEnd,
										referenceViewportOrigin = refOrigin,
									});
									break;
								}

							default:
								Debug.LogWarning("Unknown SheetLink symbol type");
								break;
							}
						}
					}
				}, sheetView.GetVectorTexureView(), sheetView.GetDocumentRect());
	}

	public override void Clear()
	{
		base.Clear();
		currentSheet = null;
		preselectedLink = null;
		linkList.Clear();
	}

	public bool Click(Vector2 mouse)
	{
		// Hit tests use the markup's local coordinates, the same space the link markers were built
		// in.
		var mousePos = TransformPointToLocal(mouse);
		foreach (var link in linkList)
		{
			if (link.Intersects(mousePos))
			{
				// Only the first link hit in list order handles the click, so with overlapping
				// markers the earlier one wins.
				OnLinkInteracted(link, mousePos);
				return true;
			}
		}

		// A click on empty space still clears any hover highlight and bubble.
		PreselectLink(null, mousePos);
		return false;
	}

	/// <summary>
	/// Squared distance is enough for ordering and avoids a square root.
	/// </summary>
	private static double distanceSquared(vim.Vector3d left, vim.Vector3d right)
	{
		return (left.x - right.x) * (left.x - right.x) + (left.y - right.y) * (left.y - right.y) + (left.z - right.z) * (left.z - right.z);
	}

	private void OnLinkInteracted(LinkToSheet uiLink, Vector2 mousePos)
	{
		// Clear the hover state before navigating, so no highlight or bubble stays on the sheet
		// being left.
		PreselectLink(null, mousePos);
		GotoSheetAndViewport(uiLink);
	}

	private void GotoSheetAndViewport(LinkToSheet uiLink)
	{
		var link = uiLink.link;
		var sheets = SheetsHelper.GetSheets();

		// Find matching viewport for each sheet
		var fittingViewportAndRefObj = new List<(Sheet, SViewPort)>();
		foreach (var sheet in sheets)
		{
			if (sheet.sheet != null && TryGetMatchingSheetViewportByLink(sheet.sheet, link, out var viewport))
			{
				fittingViewportAndRefObj.Add((sheet, viewport));
			}
		}

		// Search for closest to the original reference's world position from the link that was clicked
		(Sheet sheetDoc, SViewPort viewport) sheetAndViewportToOpen = fittingViewportAndRefObj
			.OrderBy(item => distanceSquared(item.Item1.transform.TransformPoint(item.Item2.cropBox.transform.Orig),
											 uiLink.referenceViewportOrigin))
			.First();

		// Open matching sheet
		if (sheetAndViewportToOpen.sheetDoc != null && sheetAndViewportToOpen.viewport != null)
		{
			var portRect = SheetsHelper.GetPortRectUV(sheetAndViewportToOpen.sheetDoc.sheet, sheetAndViewportToOpen.viewport);
			var openData = new SheetOpenData(sheetAndViewportToOpen.sheetDoc.UUID,
											 SheetFullscreenLogic.lastModeType, true);
			openData.SetPosition(portRect);
			LSingleton<SheetFullscreenLogic>.Instance.Open(openData);
		}
	}

	public bool UpdateHoveringCursor(Vector2 mouse)
	{
		var mousePos = TransformPointToLocal(mouse);
		foreach (var link in linkList)
		{
			if (link.Intersects(mousePos))
			{
				PreselectLink(link, mousePos);
				return true;
			}
		}

		PreselectLink(null, Vector2.zero);

		return false;
	}

	private void PreselectLink(LinkToSheet uiLink, Vector2 mousePos)
	{
		// Repeated hovers over the same link return early, so the bubble isn't rebuilt on every
		// mouse move.
		if (preselectedLink == uiLink)
		{
			return;
		}

		if (preselectedLink != null)
		{
			preselectedLink.markup.SetHighlight(false);
			CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
			linkBubble.RemoveMarkup(this);
		}

		preselectedLink = uiLink;
		if (preselectedLink != null)
		{
			// The bubble position and direction depend on where the mouse is over the marker.
			preselectedLink.GetBubblePosition(mousePos, out var pos, out var normal);

			CursorManager.SetCursor(CursorManager.CURSOR.eCAN_SELECT);
			linkBubble.AddMarkup(this, pos, normal, preselectedLink.link.detailNumber, preselectedLink.link.sheetNumber);
			preselectedLink.markup.SetHighlight(true);
		}
	}
}
