/*
 * Shows one page of a vector document in a UI Image and forwards panning, zooming, wheel, fit and
 * focus requests to a DocumentViewBase, which holds position, zoom and rotation and does the
 * rendering. Refresh either reconfigures the current docView when the path and multipage flag
 * match, or closes it and creates a new one asynchronously, keeping the result only if it still
 * matches the latest request. Each Update asks the docView to render and rebinds the linked
 * document's texture into the compare material, while OnViewportChanged swaps each new texture
 * into the Image sprite. Init sets the canvas, image transform, materials and texture type, so it
 * is expected to run before Refresh or any zoom and focus call. Compare mode links this docView to
 * another view's docView and draws both textures through compareMaterial.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using aux;
using SheetCompare;
using UnityEngine;
using ui5;
using UnityEngine.UI;
using vim;
using Vector2 = UnityEngine.Vector2;
using Color = UnityEngine.Color;
using GalnotroNs;

/// <summary>
/// Snapshot of the docView's page index, page count and rotation, built by GetData.
/// </summary>
public struct VectorSheetData
{
	public int page;
	public int pagesCount;
	public int rotation;
	public VectorSheetData(int _page, int _pagesCount, int _rotation)
	{
		page = _page;
		pagesCount = _pagesCount;
		rotation = _rotation;
	}
}

/// <summary>
/// Many members do nothing or return placeholder values such as a unit rect or 1 while no docView
/// is loaded.
/// </summary>
public class PDVFSheetView5 : MonoBehaviour, ISheetView, IBasicSheetView, IGestureHandler, IZoomButtonsHandler, IVectorTexureView
{
	/// <summary>
	/// Starts with an empty handler so DoubleClick can invoke it without a null check.
	/// </summary>
	public event Action OnDoubleClick = () => { };
	RectTransform	canvas;
	RectTransform	imgTransform;

	[SerializeField] private GameObject panel;
	[SerializeField] private RectTransform sheetAreaCenterAnchor;
	[SerializeField] private Image img;
	[SerializeField] private Material compareMaterialPrefab;
	[SerializeField] private Material halftoneMaterialPrefab;

	Material compareMaterial = null;
	Material halftoneMaterial = null;

	/// <summary>
	/// Created lazily by StartRoutine; HideImageUntilRendered runs on this separate object rather
	/// than on this component.
	/// </summary>
	DummyCoroutineHolder dummycoroutineMonobeh = null;

	protected DocumentViewBase docView;
	/// <summary>
	/// Path and page of the latest Refresh that needed a new docView; asynchronous open results are
	/// compared against it, and Close resets it to default.
	/// </summary>
	RequestedSheetInfo requestedSheetInfo;

	/// <summary>
	/// Screen margins from SetMargins; Fit, FocusOnRect, GetZoomForPts and TransformRelative2Local
	/// use them to work within the area the margins leave free.
	/// </summary>
	RectOffset lastMargins = new RectOffset();
	/// <summary>
	/// Passed to SheetsHelper.WheelStrategy along with the zoom and drag callbacks.
	/// </summary>
	bool wheelIsZoom = true;

	public bool Visible
	{
		get { return panel.activeSelf; }
		// Showing the panel also restarts HideImageUntilRendered; hiding it does not stop a
		// coroutine that is already running.
		set
		{
			panel.SetActive(value);
			if (value == true)
			{
				StartRoutine();
			}
		}
	}

	void StartRoutine()
	{
		if (dummycoroutineMonobeh == null)
		{
			GameObject go = new GameObject("PDVFSheetView5 coroutineHolder");
			dummycoroutineMonobeh = go.AddComponent<DummyCoroutineHolder>();
		}

		dummycoroutineMonobeh.StartCoroutine(this.HideImageUntilRendered());
	}

	/// <summary>
	/// The image is disabled at once and re-enabled only if the panel is still visible after the
	/// wait; with no docView there is no wait, so the routine finishes inside the StartCoroutine
	/// call.
	/// </summary>
	IEnumerator HideImageUntilRendered()
	{
		img.enabled = false;
		if (docView != null)
		{
			yield return docView.WaitForRendered();
		}
		if (Visible)
		{
			img.enabled = true;
		}
	}

	/// <summary>
	/// Null until Init runs; Refresh then logs an error and falls back to
	/// DocumentTextureType.Default.
	/// </summary>
	VectorDocumentProcessor.DocumentTextureType? textureTypeP = null;
	/// <summary>
	/// Materials are copied per instance only for the features that are allowed; otherwise those
	/// fields stay null.
	/// </summary>
	public void Init(VectorDocumentProcessor.DocumentTextureType textureType, bool canUseCompare, bool canUseHalftone)
	{
		if (canUseCompare)
		{
			compareMaterial = new Material(compareMaterialPrefab);
		}
		if (canUseHalftone)
		{
			halftoneMaterial = new Material(halftoneMaterialPrefab);
		}
		textureTypeP = textureType;

		Singleton<ApplicationQuitter>.Instance.OnQuit += OnAppQuit;

		canvas = GetComponentInParent<Canvas>().transform as RectTransform;
		imgTransform = img.transform as RectTransform;
		if (imgTransform.childCount > 0)
		{
			Debug.LogError("GetRelaviteBounds wont work if children are present!");
		}
	}

	/// <summary>
	/// Canvas-relative bounds become a Rect, and y is then measured from the top: with
	/// ui3ScreenHeight 1000, y 100 and height 300, the new y is 1000 - 100 - 300 = 600.
	/// </summary>
	protected Rect GetJustifiedImgRect()
	{
		Bounds relBounds = UIHelper.GetRelaviteBounds( canvas, imgTransform );
		Rect rect = new Rect(relBounds.min, relBounds.max-relBounds.min);
		rect.y = UnityHelpers.ui3ScreenHeight - rect.y - rect.height;
		return rect;
	}

	/// <summary>
	/// Zooms by 1.2 about the center of sheetAreaCenterAnchor; ZoomOut uses 1/1.2, about 0.833.
	/// </summary>
	public void ZoomIn()
	{
		Vector2 screenMiddle = UIHelper.GetRelaviteBounds( canvas, sheetAreaCenterAnchor ).center;
		Zoom( screenMiddle, zoomKf);
	}
	
	public void ZoomOut()
	{
		Vector2 screenMiddle = UIHelper.GetRelaviteBounds( canvas, sheetAreaCenterAnchor ).center;
		Zoom( screenMiddle, 1f/zoomKf);
	}

	/// <summary>
	/// The old sprite is destroyed before it is replaced, so a new sprite is not left behind for
	/// every viewport change; its texture is not destroyed here.
	/// </summary>
	public void OnViewportChanged(Texture2D newTexture)
	{
		if (img.sprite != null)
		{
			Destroy(img.sprite);
		}
		img.sprite = TextureHelper.CreateSprite(newTexture);
	}

	public Vector2 GetUiViewportSize()
	{
		return imgTransform.rect.size;
	}

	/// <summary>
	/// TryLinkCompareSheets reads this on the other view and needs it to be non-null before it
	/// links.
	/// </summary>
	protected Texture Texture { get { return img.sprite.texture; } }

	#region ISheetView
	public string SheetPath { get { return docView?.DocumentPath; } }
	public Vector2 SheetExtents { get { return GetExtents(); } }
	public bool IsPDVF() { return true; }
	public void SetWheelIsZoom(bool wheelIsZoom)
	{
		this.wheelIsZoom = wheelIsZoom;
	}
	public int? GetPage()
	{
		return this.docView?.Page;
	}
	public VectorSheetData? GetData()
	{
		if (this.docView != null)
		{
			return new VectorSheetData(this.docView.Page, this.docView.PagesCount, this.docView.Rotation);
		}

		return null;
	}
	public Vector2 GetExtents()
	{
		var extents = Extents;
		if( extents.HasValue == true )
			return extents.Value;

		Debug.LogError("load sheet first");
		return Vector2.one;
		
	}
	public bool HasExtents
	{
		get
		{
			return Extents.HasValue;
		}
	}
	/// <summary>
	/// A docView whose Extents.x is 0 counts as having no extents, so HasExtents is false and
	/// GetExtents logs an error and returns Vector2.one.
	/// </summary>
	private Vector2? Extents
	{
		get
		{
			if (this.docView != null && this.docView.Extents.x != 0f)
			{
				return this.docView.Extents;
			}

			return null;
		}
	}

	/// <summary>
	/// Raised by Drag and AlignArrow in align mode, with the delta converted to document points
	/// instead of moving the sheet.
	/// </summary>
	public event Action<Vector2> OnDragDuringCompareAlignPoints;

	public void SetMargins(RectOffset margins)
	{
		lastMargins = margins;
	}
	/// <summary>
	/// Equal when path and page index match; after Close it holds the default value, so a pending
	/// open for a non-null path no longer matches.
	/// </summary>
	private struct RequestedSheetInfo : IEquatable<RequestedSheetInfo>
	{
		public string path;
		public int pageIdx;

		public bool Equals(RequestedSheetInfo other)
		{
			return path == other.path && pageIdx == other.pageIdx;
		}
	}
	/// <summary>
	/// The fast path reuses the docView when path and multipage flag match and passes onOpened to
	/// OpenPage; pageIdx is not compared there.
	/// </summary>
	public void Refresh(string documentPath, bool multipage, int pageIdx, float zoom, Vector2 offset, int rotation, Action<VectorDocumentProcessor.OpenResultCode> onOpened = null)
	{
		if (docView != null && docView.DocumentPath == documentPath && docView.IsMultipage == multipage)
		{
			docView.SetRotation(rotation);
			docView.SetZoom(zoom, false);
			docView.SetPosition(offset, true);
			docView.OpenPage(pageIdx, onOpened);
			return;
		}

		Close();

		// The closure captures this copy. If Refresh(A) is followed by Refresh(B) before A
		// finishes opening, A's handler sees requestedSheetInfo equal to B, closes A's view and
		// reports Unexpected.
		var tmpReqSheetInfo = new RequestedSheetInfo()
		{
			path = documentPath,
			pageIdx = pageIdx
		};
		requestedSheetInfo = tmpReqSheetInfo;

		Action<VectorDocumentProcessor.OpenResultCode, DocumentViewBase> showResultHandler =
			(result, dv) =>
			{
				bool showed = false;
				if (result == VectorDocumentProcessor.OpenResultCode.Success && requestedSheetInfo.Equals(tmpReqSheetInfo))
				{
					showed = true;
					SetDocView(dv);
					// Position changes reach the registered position receivers through
					// HandleSheetPositionUpdated.
					docView.OnPositionChanged = HandleSheetPositionUpdated;
					docView.SetRotation(rotation);
					docView.SetZoom(zoom, false);
					docView.SetPosition(offset, true);
				}

				// A rejected view is closed here because it never becomes docView, and Success
				// becomes Unexpected so the caller is not told a sheet was shown.
				if( showed == false )
				{
					if (dv != null)
						dv.Close();

					if (result == VectorDocumentProcessor.OpenResultCode.Success)
						result = VectorDocumentProcessor.OpenResultCode.Unexpected;
				}
				
				// onOpened gets the possibly remapped result whether or not the view was kept.
				if( onOpened != null )
				{
					onOpened(result);
				}
			};
		VectorDocumentProcessor.DocumentTextureType textureType;
		if (textureTypeP.HasValue)
		{

			textureType = textureTypeP.Value;
		}
		else
		{
			UnityEngine.Debug.LogError("Exception: texture type not set");
			textureType = VectorDocumentProcessor.DocumentTextureType.Default;
		}
		DocumentViewBase.Create(textureType, this, documentPath, pageIdx, multipage, showResultHandler);
	}

	public void AddDeltaPosition(Vector2 delta)
	{
		if (this.docView != null)
		{
			this.docView.AddDeltaPosition(delta, true);
		}
	}
	public void RefreshRender()
	{
		if (this.docView != null)
		{
			this.docView.InvalidateRender();
		}
	}
	/// <summary>
	/// Same as Close: closes the docView and drops any pending open request.
	/// </summary>
	public void Clear()
	{
		Close();
	}
	public IEnumerable<Edge> GetPageSegments()
	{
		return this.docView?.GetPageSegments();
	}
	#endregion // ISheetView

	#region IGestureHandler
	/// <summary>
	/// Never blocks mouse-down, and Click consumes the click without acting on it.
	/// </summary>
	public bool BlockMouseDown( Vector2 mouse )
	{
		return false;
	}

	public bool Click(Vector2 mouse)
	{
		return true;
	}
	public bool DoubleClick( Vector2 mouse )
	{
		OnDoubleClick();
		return true;
	}
	public bool Press(Vector2 mouse)
	{
		CursorManager.SetCursor( CursorManager.CURSOR.eHAND_HOLD );
		return true;
	}
	public bool Hover(Vector2 mouse)
	{
		CursorManager.SetCursor( CursorManager.CURSOR.eHAND );
		return true;
	}
	/// <summary>
	/// StartDrag runs before the first delta is applied through Drag, so that delta belongs to the
	/// drag.
	/// </summary>
	public bool DragStart( Vector2 mouseFrom, Vector2 delta )
	{
		CursorManager.SetCursor( CursorManager.CURSOR.eHAND_HOLD );
		if (this.docView != null)
		{
			this.docView.StartDrag();
		}
		Drag(mouseFrom, delta);
		return true;
	}
	/// <summary>
	/// y is negated before use. In align mode the delta is divided by zoom and converted to points,
	/// so (10,-4) at Zoom 2 becomes (5,2) before conversion.
	/// </summary>
	public void Drag( Vector2 mouseFrom, Vector2 delta )
	{
		if (this.docView != null)
		{
			delta.y = -delta.y;
			if (isAlignMode)
			{
				OnDragDuringCompareAlignPoints?.Invoke(this.docView.ConvertRelativeToPoints(delta / this.docView.Zoom));
			}
			else
			{
				this.docView.AddDeltaPosition(delta, true);
			}
		}
		// Calls Update directly, so the docView renders and the compare texture is rebound during
		// the drag rather than on the next frame.
		Update();
	}

	/// <summary>
	/// Unlike Drag, the delta is used as given, without negating y.
	/// </summary>
	public void AlignArrow(Vector2 delta)
	{
		if (isAlignMode)
		{
			OnDragDuringCompareAlignPoints?.Invoke(this.docView.ConvertRelativeToPoints(delta / this.docView.Zoom));
		}
	}

	public void FinishDrag()
	{
		if (this.docView != null)
		{
			this.docView.StopDrag();
		}
	}
	/// <summary>
	/// Fits the document into the screen rect reduced by lastMargins.
	/// </summary>
	public void Fit()
	{
		if (this.docView != null)
		{
			Rect rect = UnityHelpers.GetScreenWithMarginsApplied(lastMargins);
			this.docView.Fit(rect, true);
		}
	}

	/// <summary>
	/// pos is a relative document position, converted to a docView offset by
	/// TransformRelative2Local.
	/// </summary>
	public void MoveToPositionNow(Vector2 pos)
	{
		if (this.docView != null)
		{
			this.docView.SetPosition(TransformRelative2Local(pos), true);
			this.docView.InvalidateRender();
		}
	}

	/// <summary>
	/// Non-null while MoveToPositionAnim runs; OnFinishMove clears it, and IsMoving reads it.
	/// </summary>
	Coroutine movingRoutine = null;
	public bool IsMoving { get { return movingRoutine != null; } }
	public void AnimateToPosition(Vector2 pos)
	{
		// A running animation is stopped before a new one starts, and its onFinish callback is not
		// called.
		if (movingRoutine != null)
		{
			this.StopCoroutine(movingRoutine);
			movingRoutine = null;
		}
		var toPos = TransformRelative2Local(pos);
		movingRoutine = StartCoroutine(MoveToPositionAnim(toPos, OnFinishMove));
	}

	void OnFinishMove()
	{
		movingRoutine = null;
	}

	/// <summary>
	/// x is mirrored, scaled by the document rect, shifted so the center is the origin, then offset
	/// by half the margin difference. Rect 800x600, pos (0.25,0.5), left margin 100 and the others
	/// 0: x becomes 0.75, giving (600,300) - (400,300) = (200,0), then x - (0-100)*0.5 = 250.
	/// </summary>
	protected Vector2 TransformRelative2Local(Vector2 pos)
	{
		pos.x = 1.0f - pos.x;
		Rect rect = GetDocumentRect();
		Vector2 newPos = new Vector2(pos.x * rect.width, pos.y * rect.height);
		newPos -= rect.size * 0.5f;
		if (lastMargins != null)
		{
			newPos.x -= (lastMargins.right - lastMargins.left) * 0.5f;
			newPos.y -= (lastMargins.bottom - lastMargins.top) * 0.5f;
		}

		return newPos;
	}

	/// <summary>
	/// focusRect is in relative units and is scaled by InitialSize; the +1 keeps the division
	/// finite for an empty rect. Screen 1000x800 and sheet 2000x1000 with a 0.25x0.5 rect give
	/// 500x500, and min(1000/501, 800/501) is about 1.597, then multiplied by zoomKoeff.
	/// </summary>
	public void FocusOnRect(Rect focusRect, float zoomKoeff)
	{
		if (this.docView == null)
		{
			return;
		}
		// Caps zoom at the level where 200 points fill the free screen area.
		float maxZoom = GetZoomForPts(200f);

		Rect screenUIRect = UnityHelpers.GetScreenWithMarginsApplied(lastMargins);
		Vector2 initial3DSize = this.docView.InitialSize();
		Vector2 newSheetRectSize = initial3DSize;
		newSheetRectSize.Scale(focusRect.size);
		float zoom = Math.Min(Math.Min(screenUIRect.size.x / (newSheetRectSize.x + 1.0f), screenUIRect.size.y / (newSheetRectSize.y + 1.0f)) * zoomKoeff, maxZoom);
		this.docView.SetZoom(zoom, false);
		this.docView.SetPosition(TransformRelative2Local(focusRect.center), true);
		this.docView.InvalidateRender();
	}

	/// <summary>
	/// Needs a loaded docView. pts is turned into a fraction of the page: Extents (800,600) and pts
	/// 200 give (0.25,0.333), InitialSize (1600,1200) gives 400x400, and a 1000x800 screen gives
	/// min(2.5,2) = 2.
	/// </summary>
	public float GetZoomForPts(float pts)
	{
		Vector2 initial3DSize = this.docView.InitialSize();
		Rect screenUIRect = UnityHelpers.GetScreenWithMarginsApplied(lastMargins);
		Vector2 vecWidth = this.docView.Extents;
		Vector2 focusRect = new Vector2(pts / vecWidth.x, pts / vecWidth.y);
		Vector2 newSheetRectSize = initial3DSize;
		newSheetRectSize.Scale(focusRect);
		float zoom = Math.Min(screenUIRect.size.x / newSheetRectSize.x, screenUIRect.size.y / newSheetRectSize.y);
		return zoom;
	}

	/// <summary>
	/// Needs a loaded docView; zoom is set first, then the relative position is applied.
	/// </summary>
	public void FocusOnPosition(Vector2 pos, float points)
	{
		this.docView.SetZoom(GetZoomForPts(points), true);
		MoveToPositionNow(pos);
	}

	/// <summary>
	/// Moves linearly over 0.4 s from the current position, so at timeLeft 0.1 the factor is 0.75.
	/// docView is checked every frame because it can be closed during the animation. onFinish runs
	/// on every exit path.
	/// </summary>
	private IEnumerator MoveToPositionAnim(Vector2 toPos, Action onFinish)
	{
		if (this.docView == null)
		{
			if (onFinish != null)
			{
				onFinish();
			}
			yield break;
		}
		float time = 0.4f;
		float timeLeft = time;
		Vector2 startPos = this.docView.Position;
		while (timeLeft >= 0f)
		{
			Vector2 position = Vector2.Lerp(startPos, toPos, 1f - (timeLeft / time));
			if (this.docView == null)
			{
				if (onFinish != null)
				{
					onFinish();
				}
				yield break;
			}
			this.docView.SetPosition(position, true);
			yield return null;
			timeLeft -= Time.deltaTime;
		}
		// The last interpolated step can stop short of 1, so after one more frame the position is
		// set exactly to toPos and rendering is invalidated.
		yield return null;
		if (this.docView != null)
		{
			this.docView.SetPosition(toPos, true);
			this.docView.InvalidateRender();
		}
		if (onFinish != null)
		{
			onFinish();
		}
	}

	/// <summary>
	/// The docView computes the sheet rect from the size of the image rect; without a docView this
	/// returns a unit rect.
	/// </summary>
	public Rect GetDocumentRect()
	{
		if (docView != null)
		{
			var rect = GetJustifiedImgRect();
			return docView.GetCurrentSheetRect(rect.size);
		}
		else
		{
			return new Rect(0, 0, 1, 1);
		}
	}

	public Rect GetCurrentViewUV()
	{
		if (docView != null)
		{
			return docView.GetCurrentViewUV();
		}
		else
		{
			return new Rect(0, 0, 1, 1);
		}
	}

	#endregion //IGestureHandler

	/// <summary>
	/// Turning halftone off clears the material only if halftone is the current one, so an active
	/// compare material stays.
	/// </summary>
	public void ToggleHalftone(bool active)
	{
		if (active)
		{
			img.material = halftoneMaterial;
		}
		else
		{
			if (img.material == halftoneMaterial)
			{
				img.material = null;
			}
		}
	}

	#region Compare

	/// <summary>
	/// Set by ToggleAlignModeForLinkedDocumment; while true, drags raise
	/// OnDragDuringCompareAlignPoints instead of panning.
	/// </summary>
	bool isAlignMode;
	/// <summary>
	/// Both docViews and the other view's texture must exist; otherwise it returns false and
	/// changes nothing. On success the image uses compareMaterial, which replaces halftone.
	/// </summary>
	public bool TryLinkCompareSheets(PDVFSheetView5 pdvfView, ModeSettings settings)
	{
		if (this.docView != null)
		{
			if (pdvfView?.docView != null)
			{
				if (pdvfView.Texture != null)
				{
					this.docView.LinkUpdatesTo(pdvfView.docView);
					img.material = compareMaterial;
					LinkCompareTexture();
					SetCompareSettings(settings);
					return true;
				}
			}
		}
		return false;
	}

	const string MATERIAL_COMPARE_TEXTURE = "_SecondTex";
	/// <summary>
	/// Runs on every Update, but SetTexture is called only when the linked texture reference
	/// changes.
	/// </summary>
	void LinkCompareTexture()
	{
		var textureOfLinkedDoc = docView.GetTextureOfLinkedDoc();
		if (textureOfLinkedDoc != lastLinkedTexture)
		{
			lastLinkedTexture = textureOfLinkedDoc;
			compareMaterial.SetTexture(MATERIAL_COMPARE_TEXTURE, textureOfLinkedDoc);
		}
	}
	Texture lastLinkedTexture = null;

	const string MATERIAL_FIRST_COLOR = "_Color";
	const string MATERIAL_SECOND_COLOR = "_SecondColor";
	const string MATERIAL_MODE = "_Mode";
	/// <summary>
	/// colors takes precedence over single: overlay uses mode 0 with blue and red tinted by their
	/// helper alphas, while single selects mode 1 or 2. When neither is set, only an error is
	/// logged.
	/// </summary>
	public void SetCompareSettings(ModeSettings settings)
	{
		if (settings.colors != null)
		{
			Colors colors = settings.colors.Value;
			Color firstColor = Color.blue;
			firstColor.a = Helper.GetCompareColorAlpha(colors, true);
			Color secondColor = Color.red;
			secondColor.a = Helper.GetCompareColorAlpha(colors, false);

			const int COMPARE_MODE_OVERLAY = 0;
			compareMaterial.SetInt(MATERIAL_MODE, COMPARE_MODE_OVERLAY);
			compareMaterial.SetColor(MATERIAL_FIRST_COLOR, firstColor);
			compareMaterial.SetColor(MATERIAL_SECOND_COLOR, secondColor);
		}
		else if (settings.single != null)
		{
			MODE_SINGLE single = settings.single.Value;
			const int COMPARE_MODE_ONLY_FIRST = 1;
			const int COMPARE_MODE_ONLY_SECOND = 2;
			int mode = (single == MODE_SINGLE.FIRST_SHEET) ? COMPARE_MODE_ONLY_FIRST : COMPARE_MODE_ONLY_SECOND;
			compareMaterial.SetInt(MATERIAL_MODE, mode);
		}
		else
		{
			UnityEngine.Debug.LogError("Exception: SetCompareSettings null");
		}
	}

	/// <summary>
	/// Kept so SetDocView can apply it to every new docView.
	/// </summary>
	Vector2 compareOffsetPoints;

	public void SetCompareOffsetPoints(Vector2 compareOffsetPoints)
	{
		this.compareOffsetPoints = compareOffsetPoints;
		if (this.docView != null)
		{
			this.docView.SetCompareOffsetPoints(compareOffsetPoints);
		}
	}

	public void ToggleAlignModeForLinkedDocumment(bool alignMode)
	{
		this.isAlignMode = alignMode;
		if (this.docView != null)
		{
			this.docView.SetAlignMode(alignMode);
		}
	}

	/// <summary>
	/// The material is reset only when compare is the current one, so halftone is left in place.
	/// </summary>
	public void UnlinkCompareSheet()
	{
		if (this.docView != null)
		{
			this.docView.LinkUpdatesTo(null);
		}
		if (img.material == compareMaterial)
		{
			img.material = null;
		}
	}
	#endregion // Compare


	Vector2 GetJustifiedImgSize()
	{
		return GetJustifiedImgRect().size;
	}

	/// <summary>
	/// Returns 1 when no docView is loaded.
	/// </summary>
	public float WidthInPoints
	{
		get
		{
			if (this.docView != null)
			{
				return this.docView.WidthInPoints;
			}

			return 1f;
		}
	}

	/// <summary>
	/// value is a change, so 0.1 zooms by a factor of 1.1.
	/// </summary>
	public bool ZoomGesture(Vector2 center, float value)
	{
		Zoom(center, value + 1);
		return true;
	}
	/// <summary>
	/// Always reports the wheel event as handled.
	/// </summary>
	public bool Wheel(Vector2 center, float value)
	{
		SheetsHelper.WheelStrategy(wheelIsZoom, center, value, WheelZoom, DragStart, FinishDrag);

		return true;
	}

	/// <summary>
	/// Only the sign matters; a value of 0 zooms out by 1/1.2.
	/// </summary>
	void WheelZoom(Vector2 center, float value)
	{
		if (value > 0)
		{
			Zoom(center, zoomKf);
		}
		else
		{
			Zoom(center, 1f / zoomKf);
		}
	}

	protected const float zoomKf = 1.2f;
	/// <summary>
	/// Converts the point relative to the image. With width 800, height 600, rect y 100,
	/// ui3ScreenHeight 1000 and mouse (500,700): x = 500 - 400 = 100 and y = -(700 - 300 - 300) =
	/// -100.
	/// </summary>
	protected void Zoom( Vector2 mouse, float value )
	{
		if (this.docView != null)
		{
			Rect rect = GetJustifiedImgRect();

			// ui2 -> ui3
			Vector2 mousePos = new Vector2(mouse.x - rect.width * 0.5f, -(mouse.y - (aux.UnityHelpers.ui3ScreenHeight - rect.height - rect.position.y) - rect.height * 0.5f));

			this.docView.ChangeZoom(value, mousePos, true);
		}
	}

	/// <summary>
	/// Runs each frame and is also called from Drag; it renders only while visible with a loaded
	/// docView.
	/// </summary>
	void Update()
	{
		if( Visible == false || docView == null )
			return;

		docView.Render();

		LinkCompareTexture();
	}

	/// <summary>
	/// Resetting the request first makes any open still in progress fail the match in Refresh's
	/// handler.
	/// </summary>
	protected void Close()
	{
		requestedSheetInfo = default(RequestedSheetInfo);
		SetDocView(null);
	}

	/// <summary>
	/// This view owns docView: the old one is closed before it is replaced, and the stored compare
	/// offset is applied to the new one.
	/// </summary>
	void SetDocView(DocumentViewBase newDoc)
	{
		if (docView != null)
		{
			docView.Close();
		}
		docView = newDoc;
		if (docView != null)
		{
			docView.SetCompareOffsetPoints(compareOffsetPoints);
		}

	}

	protected void OnAppQuit()
	{
		Close();
	}

	/// <summary>
	/// Receivers are notified when the docView position changes; that hook is set only when Refresh
	/// creates a new docView.
	/// </summary>
	public void AddPositionReciever(ISheetPositionReciever mup)
	{
		recievers.AddMarkupContainer(mup);
	}

	public void PopPositionReciever(ISheetPositionReciever mup)
	{
		recievers.PopMarkupContainer(mup);
	}

	void HandleSheetPositionUpdated()
	{
		recievers.CallSheetPositionUpdated();
	}
	private readonly SheetPositionRecievers recievers = new SheetPositionRecievers();

	#region IVectorTextView
	public IVectorTexureView GetVectorTexureView()
	{
		return this;
	}
	/// <summary>
	/// These forwarding calls need a loaded docView.
	/// </summary>
	public IEnumerable<VectorDocumentProcessor.DocumentViewport> GetDocumentViewports()
	{
		return this.docView.GetDocumentViewports();
	}
	#endregion // IVectorTextView
	
	#region IGetRectOfText
	public string GetPageTexts()
	{
		return this.docView.GetPageTexts();
	}
	public IReadOnlyList<VectorDocumentProcessor.BBox> GetBboxesForSelections(VectorDocumentProcessor.TextSelection[] selections)
	{
		return this.docView.GetBboxesForSelections(selections);
	}
	#endregion // IGetRectOfText
}
