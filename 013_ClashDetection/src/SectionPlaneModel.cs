/*
 * Drives an interactive section cut whose position and normal live in one parent transform (its
 * forward is the cut normal), with an attach gizmo parented to it and a separate move-along-line
 * gizmo, a connecting cylinder and a translucent preview quad. Each frame, Update picks a gizmo by
 * raycasting the sectionCut layer, drags it, and on release applies the clipping plane through
 * SceneBuilder and notifies v5.Instance. Attach drags snap the cut to the scene surface under the
 * mouse. Move drags slide it along its normal and carry a linked sheet along. Combined evented
 * properties show or hide the gizmos from interactability, the just-cleared state and sheet
 * presence.
 */
using JsonFx.Json;
using System;
using System.Linq;
using UnityEngine;
using aux;
using ui5;
using v5 = V50.UndoRedo3D;
using vim;
using DocSheet = ralveto.Project.Sheet;
using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

public class SectionPlaneModel : MonoBehaviour
{
  public static SectionPlaneModel Instance => Singleton<SectionPlaneModel>.Instance;
  public Color gizmoColor = Color.green;
  public Color gizmoColorSelected = Color.blue;

  /// <summary>
  /// The gizmo sits planedelta in front of the hit surface, and CutByPlane adds 2 * planedelta to
  /// the plane distance, so the clipping plane ends up planedelta behind the surface;
  /// GetCutGizmoPosition and ChangeCutGizmoPosition remove and re-add the same offset.
  /// </summary>
  private float planedelta = 0.01f; // needed so that plane doesn't cut through smth occurring in scene due to inaccuracy

  [SerializeField] float moveGizmoSize = 15f; // unit is useless
  [SerializeField] float attachGizmoSize = 15f;
  [SerializeField] float moveGizmoDistance = 40f; // in cm
  [SerializeField] float lineThickness = 2f; // % - relational thickness
  [SerializeField] float cutHighlightThickness = 2f; // percent

  [SerializeField] float keepGizmoOnScreenOffset = 100f;

  [SerializeField, Range(0.0f, 1.0f)]
  float keepGizmoOnScreenDotProduct = 0.16f;

  EventedProperty<bool> IsInteractableProp = new EventedProperty<bool>();
  /// <summary>
  /// Set by Clear and reset by ToggleInteractable(true) and PositionCutAtScreenCenter; it only
  /// hides the gizmos while no plane cut exists (see JustClearMatters).
  /// </summary>
  EventedProperty<bool> JustCleared = new EventedProperty<bool>();
  public EventedProperty<bool> IsSheetExists = new EventedProperty<bool>();
  public EventedProperty<bool> IsSheetLinked = new EventedProperty<bool>();

  enum DragState
  {
    None = 0,
    Attach = 1,
    Move = 2,
  }

  private DragState _dragging;
  /// <summary>
  /// The setter also turns camera navigation off while IsDragging is true, so orbiting and dragging
  /// a gizmo never run at once.
  /// </summary>
  private DragState dragging
  {
    get => _dragging;
    set
    {
      _dragging = value;
      aux.Singleton<SettingsService>.Instance.CurrentSettings.NavigationEnable = !IsDragging();
    }
  }
  GameObject moveBaseObjectParent;
  Transform moveBaseObjectParentTransform;

  // move along line object
  [SerializeField] SectionCutMoveObject moveObjectPrefab;
  SectionCutMoveObject moveAlongLineObject;
  Transform moveAlongLineObjectTransform;

  // cylinders
  [SerializeField] GameObject cylinderPrefab;
  GameObject cylinderObject;
  Transform cylinderObjectTransform;
  Material cylinderMaterial;

  // move base object
  [SerializeField] GameObject attachObjectPrefab;
  GameObject moveBaseObject;
  Transform moveBaseObjectTransform;
  Material attachObjectMaterial;

  // Triangles in current section plane.
  GameObject scenePlane;
  MeshFilter scenePlaneFilter;
  MeshFilter scenePlaneBordersFilter;

  Transform mainCameraTransform;

  IGetEventedProperty<bool> IsCutBaseActive, IsCutMoveAlongLineActive;
  IGetEventedProperty<bool> JustClearMatters;

  SceneBuilder builder => SceneBuilder.Instance;
  SceneSheet sceneSheet;

  int layerSectionCut;
  int layerScene;
  bool waitingForStatiscticsCut;
  bool quitting;
  bool justRepositioned;

  Transform _sheet;
  /// <summary>
  /// Raises IsSheetExists only on a real change, which in turn hides the attach gizmo through
  /// IsCutBaseActive.
  /// </summary>
  Transform sheet
  {
    get => _sheet;
    set
    {
      if( _sheet == value )
        return;

      _sheet = value;
      IsSheetExists.Value = _sheet != null;
    }
  }

  /// <summary>
  /// Arms a one-shot statistic that the next CutByPlane sends and then clears.
  /// </summary>
  public void ToggleSendStatOnAction( bool sendStat )
  {
    waitingForStatiscticsCut = sendStat;
  }

  void Awake()
  {
    int gridLayer = LayerMask.NameToLayer( "markers" );
    layerSectionCut = LayerMask.NameToLayer( "sectionCut" );
    // Raycast mask for every layer except sectionCut and markers, so scene hits ignore the gizmos
    // and the grid; if sectionCut were layer 8 and markers layer 9, bits 8 and 9 are cleared.
    layerScene = ~( (1 << layerSectionCut) | (1 << gridLayer) );

    sceneSheet = aux.Singleton<SceneSheet>.Instance;

    var camera3d = aux.UnityHelpers.Camera3d;
    mainCameraTransform = camera3d.transform;
    // Must run after layerSectionCut is set, since the gizmos get that layer, and before
    // SetHandlerAndRefresh below, whose handlers immediately toggle these objects.
    CreateSectionCutObjects();

    // True only while the cut was just cleared and SceneBuilder reports no plane cut.
    JustClearMatters = new AllTrueProps( JustCleared, new PropertyNot( SceneBuilder.IsPlaneCutPresentProp ) );

    // The move gizmo and cylinder show when interactable unless the cut was just cleared without a
    // plane cut.
    IsCutMoveAlongLineActive = new AllTrueProps(IsInteractableProp, new PropertyNot( JustClearMatters ) );
    IsCutMoveAlongLineActive.SetHandlerAndRefresh( ToggleMoveAlongLineControlActive );

    // The attach gizmo uses the same rule and additionally hides while a sheet exists, so the cut
    // cannot be re-snapped to a surface then.
    IsCutBaseActive = new AllTrueProps( IsInteractableProp, new PropertyNot( JustClearMatters ), new PropertyNot( IsSheetExists ) );
    IsCutBaseActive.SetHandlerAndRefresh( ToggleBaseControlActive );

    aux.Singleton<ApplicationQuitter>.Instance.OnQuit += AppOnQuit;
    SetDefaultGizmoColors();
  }

  void AppOnQuit()
  {
    quitting = true;
  }

  public bool IsInteractable()
  {
    return IsInteractableProp.Value;
  }

  public bool IsDragging()
  {
    return IsInteractableProp.Value && dragging != DragState.None;
  }

  /// <summary>
  /// Turning interaction off drops any drag straight to None without running FinishDrag, so a
  /// half-finished Attach drag does not apply its plane.
  /// </summary>
  public void ToggleInteractable(bool interactable)
  {
    IsInteractableProp.Value = interactable;
    if ( !interactable )
    {
      dragging = DragState.None;
    }

    if ( interactable )
    {
      JustCleared.Value = false;
    }
  }

  /// <summary>
  /// Disables clipping through SceneBuilder, marks JustCleared and removes any sheet.
  /// </summary>
  public void Clear()
  {
    JustCleared.Value = true;
    if ( builder != null )
    {
      builder.DisableSectionClipping(false);
      DisableScreenshot.Call();
    }

    ClearSheet();
  }

  public void ClearAndPositionCutControlAtScreenCenterIfNoCut()
  {
    // do nothing if cut already exists to prevent undesired position shift when user tries to reposition cut with left mouse click while holding insert key
    if( !SceneBuilder.IsPlaneCutPresentProp.Value )
      ClearAndPositionCutControlAtScreenCenter();
  }

  /// <summary>
  /// Both steps run inside one AccumulateChangesS scope, so the clear and the new position are
  /// reported together.
  /// </summary>
  public void ClearAndPositionCutControlAtScreenCenter()
  {
    using (v5.AccumulateChangesS() )
    {
      Clear();
      PositionCutAtScreenCenter();
    }
  }

  public void SetSectionPlane(Plane plane, Vector3 projectGizmoPos)
  {
    moveBaseObjectParentTransform.forward = plane.normal;
    // Projects the given point onto the plane: with normal (0,1,0), distance -2 (plane y = 2) and
    // point (3,5,0), the signed distance is 3 and the gizmo lands at (3,2,0).
    var newMoveBaseObjectParentPos = projectGizmoPos - plane.GetDistanceToPoint(projectGizmoPos) * plane.normal;
    moveBaseObjectParentTransform.position = newMoveBaseObjectParentPos;

    if ( builder != null )
    {
      builder.SetClippingPlane( plane.normal, plane.distance, false );
      v5.Instance.NotifySectionCutChanged();
      DisableScreenshot.Call();
    }
  }

  // alignes current cut with sheet and stores sheet's transform in _sheet variable 
  public void UseSheet( Transform sheet )
  {
    this.sheet = sheet;

    if ( IsSheetExists.Value )
    {
      var plane = new Plane( moveBaseObjectParentTransform.forward, moveBaseObjectParentTransform.position );

      // A sheet counts as linked when its origin is within 0.03 units of the cut plane on either
      // side; a null sheet clears IsSheetExists and so unlinks.
      var distance = Mathf.Abs( plane.GetDistanceToPoint( sheet.position ) );
      IsSheetLinked.Value = distance < 0.03F;
    }
    else
      IsSheetLinked.Value = false;
  }

  // applies sheet doc to existing and visualized 
  public void SetSheetWithReposition( DocSheet sheetDoc, SViewPort newViewport, bool lookAtSheet )
  {
    // Reposition mode is switched on before SetSheet so the sheet is applied in that mode.
    sceneSheet.ToggleSheetRepositionMode( true );
    sceneSheet.SetSheet( sheetDoc, newViewport, lookAtSheet );
  }

  public void DisableSheetRepositionMode()
  {
    sceneSheet.ToggleSheetRepositionMode( false );
  }

  public Vector3 GetSheetOriginOffset()
  {
    return sceneSheet.GetOriginOffset();
  }

  // aligns cut so that it will be on sheet plane and linked
  public void PositionSceneCutBySheetCut()
  {
    if ( IsSheetExists.Value )
    {
      IsSheetLinked.Value = true;

      var plane = new Plane( moveBaseObjectParentTransform.forward, moveBaseObjectParentTransform.position );
      // The ray starts at the sheet origin along the cut normal, so the signed hit distance
      // measures how far the cut is from the sheet; a negative value (plane behind the origin)
      // still moves the cut correctly.
      var ray = new Ray( sheet.position, moveBaseObjectParentTransform.forward );
      float dist;
      plane.Raycast( ray, out dist );

      // Moving by -direction * dist brings the cut onto the sheet: cut at y = 2, sheet at y = 0,
      // normal up gives dist 2 and a shift of -2; sheet at y = 5 gives dist -3 and a shift of +3.
      // Zero means already aligned.
      if (dist != 0)
      {
        var pos = -ray.direction * dist;
        moveBaseObjectParentTransform.position += pos;
        moveAlongLineObjectTransform.position += pos;
        RecalculatePlanePosition();
        CutByPlane();
      }
    }
  }

  public void UnlinkSheetFromCut()
  {
    IsSheetLinked.Value = false;
  }

  public void ClearSheet()
  {
    using (v5.AccumulateChangesS() )
    {
      // Once the application quit event has fired, the sheet is left untouched.
      if ( quitting )
        return;

      if ( IsSheetExists.Value )
      {
        sceneSheet.Clear();
        UseSheet( null );
      }
    }
  }

  /// <summary>
  /// Ignored while not interactable, while dragging, or once a sheet exists; otherwise snaps the
  /// cut to the surface under screenPos and applies it at once.
  /// </summary>
  public void TryRepositoinCut( Vector3 screenPos )
  {
    if ( !IsInteractable() || IsDragging() )
      return;

    if ( IsSheetExists.Value )
      return; // sheet is already choosed

    PositionCutByScreenPos( screenPos );
    CutByPlane();
    v5.Instance.NotifySectionCutChanged();
    // Keeps the next Update pass from treating this same click as a gizmo selection; Update resets
    // it at the end of each frame.
    justRepositioned = true;
  }

  /// <summary>
  /// Takes the normal from SceneBuilder's current clipping plane and adds planedelta along it,
  /// mirroring GetCutGizmoPosition.
  /// </summary>
  public void ChangeCutGizmoPosition( Vector3 pos )
  {
    if ( builder != null )
    {
      moveBaseObjectParentTransform.forward = builder.ClippingPlane.normal;
      moveBaseObjectParentTransform.position = moveBaseObjectParentTransform.forward * planedelta + pos;
    }
  }

  public Vector3 GetCutGizmoPosition()
  {
    return moveBaseObjectParentTransform.position - moveBaseObjectParentTransform.forward * planedelta;
  }

  void CutByPlane()
  {
    var planeNormal = moveBaseObjectParentTransform.forward;
    if ( builder != null )
    {
      if ( waitingForStatiscticsCut )
      {
        waitingForStatiscticsCut = false;
        Statistics.AddStat( StatActionType.CutApplied );
      }

      // Plane distance d = -dot(pos, n) + 2 * planedelta; with n = (0,0,1), gizmo at z = 1.01 over
      // a surface at z = 1 and planedelta 0.01, d = -0.99, i.e. the plane z = 0.99.
      builder.SetClippingPlane( planeNormal, -Vector3.Dot( moveBaseObjectParentTransform.position, planeNormal ) + 2f * planedelta );
      DisableScreenshot.Call();
    }
  }

  /// <summary>
  /// Places the gizmo two thirds of the way to the scene point at the screen centre (a hit 30 units
  /// ahead gives 20), or 14 units ahead when nothing is hit. It only updates the preview quad and
  /// does not apply clipping.
  /// </summary>
  void PositionCutAtScreenCenter()
  {
    JustCleared.Value = false;
    Vector3 hitPoint, camPos;
    if ( aux.UnityHelpers.Raycast( aux.UnityHelpers.GetCameraForwardRay().Value, out hitPoint, aux.UnityHelpers.Camera3d.farClipPlane, layerScene, true ) )
    { // more far away than just 14 m
      camPos = ( hitPoint - mainCameraTransform.position ) * ( 2f / 3f );
    }
    else
      camPos = 14f * mainCameraTransform.forward;

    moveBaseObjectParentTransform.position = mainCameraTransform.position + camPos;
    var randomVectorToRotateWith = Vector3.up; // not parallel to camera
    // Looking at position + up makes forward, the cut normal, point straight up, giving a
    // horizontal cut.
    moveBaseObjectParentTransform.LookAt( moveBaseObjectParentTransform.position + randomVectorToRotateWith );

    RecalculatePlanePosition();
  }

  /// <summary>
  /// Increases cut highlight thickness proportionally to the camera-cut distance. Closer - less, further - more.
  /// </summary>
  void RecalculateHighlightThickness()
  {
    if (builder != null)
    {
      if ( IsInteractable() && ( ! IsSheetExists.Value || ! IsSheetLinked.Value ) && dragging == DragState.None && builder.Clipping )
      {
        // Thickness grows with the square root of the camera's distance from the plane along its
        // normal: 16 units away with cutHighlightThickness 2 gives 4 * 2 * 0.1 = 0.8. It is shown
        // only when interactable, idle, clipping is on, and no linked sheet exists.
        float magnitude = Mathf.Sqrt( Mathf.Abs( Vector3.Dot( mainCameraTransform.position - moveBaseObjectParentTransform.position, moveBaseObjectParentTransform.forward ) ) ) * cutHighlightThickness * 0.1f;
        builder.SetClippingHighlightThickness( magnitude );
      }
      else
        builder.TurnOffClippingHighlight();
    }
  }

  void ToggleBaseControlActive(bool active)
  {
    moveBaseObject.SetActive( active );
    DisableScreenshot.Call();
  }

  void ToggleMoveAlongLineControlActive(bool active)
  {
    cylinderObject.SetActive( active );
    moveAlongLineObject.gameObject.SetActive( active );
    DisableScreenshot.Call();
  }

  /// <summary>
  /// The highlight is recalculated before the interactability check so it is switched off when
  /// interaction is disabled.
  /// </summary>
  void Update()
  {
    RecalculateHighlightThickness();

    if (!IsInteractable())
      return;

    // Selection, drag and finish are checked in that order, so a press and a release can both take
    // effect within one frame.
    if ( dragging == DragState.None && Input.GetMouseButtonDown( 0 ) && ! UIHelper.IsAnyElementHovered && ! justRepositioned)
      SelectControlUnderMouse();

    if ( dragging != DragState.None && Input.GetMouseButton( 0 ) )
      Drag();

    if ( dragging != DragState.None && Input.GetMouseButtonUp( 0 ) )
      FinishDrag();

    // Only an idle gizmo is pulled back on screen, so it never jumps under the mouse during a
    // drag.
    if ( dragging == DragState.None )
      KeepCutGizmoOnScreen();

    UpdateObjectsPositionAndScale();
    justRepositioned = false;
  }

  /// <summary>
  /// Clamps the gizmo's UI-space screen position to a margin of keepGizmoOnScreenOffset (the top
  /// edge also loses 48 + 33). If it was clamped, the gizmo slides within the cut plane to where a
  /// ray through the clamped point meets that plane.
  /// </summary>
  void KeepCutGizmoOnScreen()
  {
    var cutGizmoScreenPos = aux.UnityHelpers.Camera3d.WorldToScreenPoint( moveBaseObjectParentTransform.position );
    // adopt the point to UI system coordinates
    cutGizmoScreenPos = aux.UnityHelpers.AdoptCameraToUI( cutGizmoScreenPos );

    Vector3 adjustedPos = cutGizmoScreenPos;
    adjustedPos.x = Mathf.Min( adjustedPos.x, aux.UnityHelpers.ui3ScreenWidth - keepGizmoOnScreenOffset );
    adjustedPos.x = Mathf.Max( adjustedPos.x, keepGizmoOnScreenOffset );
    adjustedPos.y = Mathf.Min( adjustedPos.y, aux.UnityHelpers.ui3ScreenHeight - 48 - 33 - keepGizmoOnScreenOffset );
    adjustedPos.y = Mathf.Max( adjustedPos.y, keepGizmoOnScreenOffset );
    adjustedPos.z = 0;
    if ( adjustedPos.x != cutGizmoScreenPos.x || adjustedPos.y != cutGizmoScreenPos.y )
    {
      adjustedPos = aux.UnityHelpers.AdoptUIToCamera( adjustedPos );
      Ray ray = aux.UnityHelpers.Camera3d.ScreenPointToRay( adjustedPos );
      // Skipped when the ray is nearly parallel to the plane (|dot| at or below
      // keepGizmoOnScreenDotProduct, 0.16 by default), where the intersection would be far away.
      if ( Mathf.Abs( Vector3.Dot( ray.direction, moveBaseObjectParentTransform.forward ) ) > keepGizmoOnScreenDotProduct )
      {// don't change position if directions are extremely different. (to avoid to big jump in position)
        Plane plane = new Plane( moveBaseObjectParentTransform.forward, moveBaseObjectParentTransform.position );
        float distance;
        if ( plane.Raycast( ray, out distance ) )
        {
          moveBaseObjectParentTransform.position = ray.origin + ray.direction * distance;
        }
      }
    }
  }

  /// <summary>
  /// Only colliders on the sectionCut layer are hit, and the hit object is compared directly with
  /// the two gizmo roots.
  /// </summary>
  void SelectControlUnderMouse()
  {
    var control = RaycastOnControlObject( aux.UnityHelpers.camera3dMousePosition );
    if (control != null)
    {
      if (control == moveAlongLineObject.gameObject)
      {
        dragging = DragState.Move;
        SetSelectedGizmoColors();
      }
      else if (control == moveBaseObject)
      {
        dragging = DragState.Attach;
        SetSelectedGizmoColors();
      }
    }
  }

  /// <summary>
  /// The preview quad is shown for the whole drag. Attach mode re-snaps to the surface under the
  /// mouse each frame and leaves the cut in place when nothing is hit.
  /// </summary>
  void Drag()
  {
    if ( !scenePlane.activeSelf )
      scenePlane.SetActive( true );

    if ( dragging == DragState.Move )
      MoveCutByMousePos();
    else if ( dragging == DragState.Attach )
      PositionCutByScreenPos( aux.UnityHelpers.camera3dMousePosition );
  }

  /// <summary>
  /// Clipping for Attach drags is applied only here; Move drags already applied it each frame.
  /// Hides the preview, restores colours and notifies the change in one accumulated scope.
  /// </summary>
  void FinishDrag()
  {
    using (v5.AccumulateChangesS() )
    {
      scenePlane.SetActive( false );
      CutByPlane();
      dragging = DragState.None;
      SetDefaultGizmoColors();
      v5.Instance.NotifySectionCutChanged();
    }
  }

  GameObject RaycastOnControlObject(Vector3 screenPos)
  {
    if (aux.UnityHelpers.Camera3d != null)
    {
      var ray = aux.UnityHelpers.Camera3d.ScreenPointToRay( screenPos );
      RaycastHit hit;
      if (Physics.Raycast(ray, out hit,
        aux.UnityHelpers.Camera3d.farClipPlane, 1 << layerSectionCut))
      {
        return hit.collider.gameObject;
      }
    }

    return null;
  }

  /// <summary>
  /// Finds the point on the line through the gizmo along the cut normal that is closest to the
  /// mouse ray, and shifts the cut, the move gizmo and any linked sheet by that offset.
  /// </summary>
  void MoveCutByMousePos()
  {
    var ray = aux.UnityHelpers.GetRayFromMouse();
    var planeNormal = moveBaseObjectParentTransform.forward;

    // Since Ray keeps a unit direction r, (n × r) × r = (n·r)r − n, so Normal below is the part of
    // the cut normal perpendicular to the ray, and the plane built from it contains the mouse ray.
    var point_on_Ray_that_is_closest_to_Plane = ray.origin - Vector3.Cross( Vector3.Cross( planeNormal, ray.direction ), ray.direction );
    Vector3 Normal = ( point_on_Ray_that_is_closest_to_Plane - ray.origin ).normalized;
    float d = -Vector3.Dot( Normal, ray.origin );
    float denominator = Vector3.Dot( Normal, planeNormal );

    // The denominator equals the length of that perpendicular part and nears zero when the mouse
    // ray runs along the cut normal, where no usable offset exists.
    if ( Math.Abs( denominator ) < 0.00001f )
    {
      Debug.LogWarning( "close to zero" );
      return;
    }

    // Solves Normal · (p + t n) + d = 0 for t, so that the gizmo position p moved by t along the
    // normal lands on the plane containing the ray.
    Vector3 offset = -( d + Vector3.Dot( Normal, moveAlongLineObjectTransform.position ) ) / denominator * planeNormal;
    moveAlongLineObjectTransform.position += offset;
    moveBaseObjectParentTransform.position += offset;
    if ( IsSheetExists.Value && IsSheetLinked.Value )
      sceneSheet.MoveSheet( offset );

    RecalculatePlanePosition();
    CutByPlane();
  }

  void SetSelectedGizmoColors()
  {
    ToggleGizmosColor( true );
  }

  void SetDefaultGizmoColors()
  {
    ToggleGizmosColor( false );
  }

  /// <summary>
  /// The attach and cylinder materials are per-renderer instances taken in CreateSectionCutObjects,
  /// so recolouring them affects only these gizmos.
  /// </summary>
  void ToggleGizmosColor( bool selected )
  {
    var color = selected ? gizmoColorSelected : gizmoColor;

    moveAlongLineObject.SetColor( color );
    attachObjectMaterial.color = color;
    cylinderMaterial.color = color;
  }

  void UpdateObjectsPositionAndScale()
  {
    if (moveAlongLineObject.gameObject.activeSelf)
    {
      RecalculateSize( mainCameraTransform.position, moveAlongLineObjectTransform, moveGizmoSize );
      var camDistance = ( moveAlongLineObjectTransform.position - mainCameraTransform.position ).magnitude;
      // The move gizmo sits sqrt(camDistance * moveGizmoDistance / 100) in front of the base: 10
      // units away with moveGizmoDistance 40 gives 2. camDistance uses the gizmo's position from
      // the previous frame.
      moveAlongLineObjectTransform.position = moveBaseObjectParentTransform.position + moveBaseObjectParentTransform.forward * Mathf.Sqrt( camDistance * moveGizmoDistance / 100f );
      moveAlongLineObjectTransform.LookAt( moveBaseObjectParentTransform.position );

      var moveBaseDistance = (moveBaseObjectParentTransform.position - moveAlongLineObject.rightConeTransform.position).magnitude;
      // Cylinder width scales linearly with camera distance, and its length is the distance from
      // the base to the gizmo's right cone, so it spans the two gizmos.
      var cylindersScale = camDistance * ( lineThickness / 100f ) * 0.01f; // 0.01f is a some common koeff
      cylinderObjectTransform.localScale = new Vector3( cylindersScale, cylindersScale, moveBaseDistance );
    }

    if ( moveBaseObject.activeSelf )
      RecalculateSize( mainCameraTransform.position, moveBaseObjectTransform, attachGizmoSize );
  }

  /// <summary>
  /// Rebuilds the preview quad's four corners from the scene's bounding box and the current cut;
  /// the outline mesh gets the same vertices so both stay aligned.
  /// </summary>
  void RecalculatePlanePosition()
  {
    if ( builder != null )
    {
      Vector3 min, max;
      builder.GetAaBbObjects( out min, out max );

      var vertices = CalculatePlane( moveBaseObjectParentTransform.position, moveBaseObjectParentTransform.forward, min, max );
      scenePlaneFilter.mesh.vertices = vertices;
      scenePlaneBordersFilter.mesh.vertices = vertices;

      scenePlaneFilter.mesh.RecalculateBounds();
      scenePlaneBordersFilter.mesh.RecalculateBounds();
    }
  }

  /// <summary>
  /// Returns false and leaves the cut unchanged when the camera or SceneBuilder is missing or
  /// nothing is hit; otherwise it updates only the gizmo and preview, not the clipping.
  /// </summary>
  bool PositionCutByScreenPos( Vector3 screenPos )
  {
    if ( aux.UnityHelpers.Camera3d == null || builder == null )
      return false; // exit and do nothing

    Ray ray = aux.UnityHelpers.Camera3d.ScreenPointToRay( screenPos );
    SceneBuilder.RaycastHitObj hit;
    var moved = builder.Raycast_noCheckForTransparency( ray, out hit, aux.UnityHelpers.Camera3d.farClipPlane, layerScene );
    if ( moved )
    {
      // A back-face hit flips the surface normal so the cut faces the side the ray came from.
      int backface = hit.backface ? -1 : 1; // positioning at the backface
      Vector3 normal = hit.normal * backface;
      moveBaseObjectParentTransform.forward = normal;
      moveBaseObjectParentTransform.position = moveBaseObjectParentTransform.forward * planedelta + hit.point;
      RecalculatePlanePosition();
      DisableScreenshot.Call();
    }

    return moved;
  }

  /// <summary>
  /// Makes an element (expected a gizmo near the subject) of the same size with given scale (sizeKoeff) all the time
  /// </summary>
  /// <param name="sizeKoeff"> 100% is when gizmo is present sizeKoeff * thisdistance / camera distance </param>
  public static void RecalculateSize( Vector3 camPos, Transform obj, float sizeKoeff )
  {
    var vectToObj = obj.position - camPos;
    // Scale grows with the square root of distance: 25 units away with sizeKoeff 16 gives sqrt(4)
    // = 2.
    float mult = Mathf.Sqrt( ( vectToObj ).magnitude * sizeKoeff / 100.0f );
    obj.localScale = new Vector3( mult, mult, mult );
  }

  /// <summary>
  /// Builds every runtime object: the parent transform carrying the cut, the gizmos on the
  /// sectionCut layer, the preview quad with its outline, and the cylinder.
  /// </summary>
  void CreateSectionCutObjects()
  {
    moveBaseObjectParent = new GameObject( "Cut MoveBaseObjectParent" );
    moveBaseObjectParentTransform = moveBaseObjectParent.transform;

    moveAlongLineObject = Instantiate( moveObjectPrefab.gameObject ).GetComponent<SectionCutMoveObject>();
    moveAlongLineObjectTransform = moveAlongLineObject.gameObject.transform;
    moveAlongLineObject.gameObject.layer = layerSectionCut;

    moveBaseObject = Instantiate( attachObjectPrefab );
    moveBaseObject.layer = layerSectionCut;
    moveBaseObjectTransform = moveBaseObject.transform;
    moveBaseObjectTransform.parent = moveBaseObjectParentTransform;
    moveBaseObjectTransform.localPosition = Vector3.zero;
    moveBaseObjectTransform.localRotation = Quaternion.identity;

    var r = moveBaseObject.GetComponentInChildren<MeshRenderer>();
    attachObjectMaterial = r.material;

    scenePlane = new GameObject("SectionCutPlane");
    scenePlaneFilter = scenePlane.AddComponent<MeshFilter>();
    scenePlaneFilter.mesh = CreatePlane();
    // Adds the reversed triangles 3,2,0 and 2,1,0 so the quad is visible from both sides.
    scenePlaneFilter.mesh.triangles = new int[] { 0, 1, 2, 0, 2, 3, 3, 2, 0, 2, 1, 0 };

    var planeRenderer = scenePlane.AddComponent<MeshRenderer>();
    planeRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    planeRenderer.receiveShadows = false;
    planeRenderer.material.shader = Shader.Find("Daltalia/SimpleTexture");
    var color = Color.blue;
    color.a = 0.1f;
    planeRenderer.material.color = color;

    // The outline is a clone of the quad, redrawn as a closed line strip and parented under it, so
    // it shows and hides with the quad.
    var scenePlaneBorders = Instantiate( scenePlane );
    scenePlaneBordersFilter = scenePlaneBorders.GetComponent<MeshFilter>();
    scenePlaneBorders.transform.parent = scenePlane.transform;
    scenePlaneBorders.GetComponent<MeshFilter>().mesh.SetIndices( new int[] { 0, 1, 2, 3, 0 }, MeshTopology.LineStrip, 0 );
    var color2 = Color.blue;
    color2.a = 0.8f;
    scenePlaneBorders.GetComponent<MeshRenderer>().material.color = color2;
    scenePlane.SetActive( false );

    cylinderObject = Instantiate(cylinderPrefab);
    var rr = cylinderObject.GetComponentInChildren<MeshRenderer>();
    cylinderMaterial = rr.material;
    cylinderObjectTransform = cylinderObject.transform;
    // Parented under the cut transform so the cylinder follows the cut's position and rotation.
    cylinderObjectTransform.parent = moveBaseObjectParentTransform;
  }

  /// <summary>
  /// A unit quad centred at the origin in the XY plane, with vertex indices 0 to 3 used by the
  /// triangle and line-strip index lists.
  /// </summary>
  public static Mesh CreatePlane()
  {
    var mesh = new Mesh();

    var zeroLayer = 0f;
    var dist = 0.5f;
    mesh.vertices = new[]
    {
      new Vector3(-dist, -dist, zeroLayer),
      new Vector3(dist, -dist, zeroLayer),
      new Vector3(dist, dist, zeroLayer),
      new Vector3(-dist, dist, zeroLayer)
    };

    mesh.uv = new[]
    {
      new Vector2 (0, 0),
      new Vector2 (0, 1),
      new Vector2(1, 1),
      new Vector2 (1, 0)
    };
    mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
    mesh.RecalculateNormals();

    return mesh;
  }

  /// <summary>
  /// The same unit quad as CreatePlane, returned as a closed outline (0,1,2,3,0) instead of
  /// triangles.
  /// </summary>
  Mesh CreateBorders()
  {
    var zeroLayer = 0f;
    var dist = 0.5f;
    var mesh = new Mesh();
    mesh.vertices = new[]
    {
      new Vector3(-dist, -dist, zeroLayer),
      new Vector3(dist, -dist, zeroLayer),
      new Vector3(dist, dist, zeroLayer),
      new Vector3(-dist, dist, zeroLayer)
    };

    mesh.uv = new[]
    {
      new Vector2 (0, 0),
      new Vector2 (0, 1),
      new Vector2(1, 1),
      new Vector2 (1, 0)
    };
    mesh.SetIndices( new[] { 0, 1, 2, 3, 0 }, MeshTopology.LineStrip, 0 );

    return mesh;
  }

  /// <summary>
  /// Returns the corners 0, x1, x1 + x2, x2 of a parallelogram in the cut plane sized to the scene
  /// box. Each edge vector solves one coordinate-plane version of n · v = 0, so it lies in the
  /// plane. For n = (0,0,1) and a 10-unit cube, the edges are (0,10,0) and (10,0,0), covering the
  /// box face.
  /// </summary>
  Vector3[] CalculatePlane(Vector3 planePosition, Vector3 planeNormal, Vector3 min, Vector3 max)
  {
    var boundings = max - min;

    // for plane n.y*y + n.z*z = A, intersection with (0, boundings.y, boundings.z)
    var A = minIntersection( planeNormal.y, planeNormal.z, boundings.y, boundings.z );
    var a = new Vector3( 0, A.x, A.y );

    // for plane n.x*x + n.z*z = B, intersection with (boundings.x, 0, boundings.z)
    var B = minIntersection( planeNormal.x, planeNormal.z, boundings.x, boundings.z );
    var b = new Vector3( B.x, 0, B.y );

    // for plane n.x*x + n.y*y = C, intersection with (boundings.x, boundings.y)
    var C = minIntersection( planeNormal.x, planeNormal.y, boundings.x, boundings.y );
    var c = new Vector3( C.x, C.y, 0 );

    var x1 = a;
    var x2 = b;

    // If the first two edges are within 60 degrees of each other (|cos| ≥ 0.5), b and c are used
    // instead to avoid a thin parallelogram.
    if (Mathf.Abs(Vector3.Dot(a.normalized, b.normalized)) >= 0.5)
    {
      x1 = b;
      x2 = c;
    }

    var xm = x1 + x2;

    var middle = (max + min)/2f;
    // Centres the parallelogram on the box centre. The following step then moves it along the
    // normal by the cut's signed offset from that centre, so it lies on the cut.
    var difference = middle - xm/2;

    // shifting a plane to fit the old plane normal
    difference += planeNormal * Vector3.Dot( ( planePosition - ( max + min )/2 ), planeNormal );

    Vector3[] a1 = { Vector3.zero + difference, x1 + difference, xm + difference, x2 + difference };
    return a1;
  }

  /// <summary>
  /// Of the two points where a line A*u + B*v = 0 meets the box extents, returns the one closer to
  /// the origin. A single zero coefficient makes the other point infinite, so it is never chosen;
  /// when both are zero the line is undefined and (boxA, 0) is returned.
  /// </summary>
  Vector2 minIntersection( float A, float B, float boxA, float boxB )
  {
    if ( A == 0 && B == 0 )
      return new Vector2( boxA, 0 );

    Vector2 a = new Vector2( boxA, -A * boxA / B );
    Vector2 b = new Vector2( -B * boxB / A, boxB );

    return ( a.sqrMagnitude < b.sqrMagnitude ) ? a : b;
  }
}
