/*
 * Turns 3D clicks, right-clicks and VR rays into scene hits, selection changes, context-menu
 * entries, teleports and snap points. A screen or UI position becomes a camera ray, and
 * GetHitByRay turns it into the nearest Hit3D: an issue marker from the markers layer or a scene
 * object from SceneBuilder's own raycast. Click then either toggles the object in the selection
 * (Control held) or handles an issue, selects one object, or clears the selection. Selection state
 * lives in SceneBuilder.Instance.TreeModel, and newly selected entities are passed on to
 * ObjectsTree. The snapping helpers work on triangle vertices returned by RaycastOnTriangle, with
 * snap radii that grow with the hit distance.
 */
using aux;
using input2;
using static SceneBuilder;
using System.Collections.Generic;
using UnityEngine;
using vim;
using static ralveto.Project.Props5;
using V50;
using static ui5.ColorPickerScreen;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using Color = UnityEngine.Color;

public static class Clicks3DHelper
{
    /// <summary>
    /// Layer indices are cached on first read; a stored 0 counts as not looked up yet, so the
    /// getters below query LayerMask again.
    /// </summary>
    static int _layerUIS;
    static int _layerMarkersS;
    static int _layerSectionS;
    static int _layerRulerS;

    static T singleton<T>() where T : MonoBehaviour => Singleton<T>.Instance;

    static ContextMenu_3D contextMenu => Singleton<ContextMenu_3D>.Instance;
    static TransparencyMenu_3D contextMenuTransparency => Singleton<TransparencyMenu_3D>.Instance;

    /// <summary>
    /// Each of these four getters resolves a layer name once and then returns the cached index.
    /// </summary>
    public static int layerUIS { get { if (_layerUIS == 0) _layerUIS = LayerMask.NameToLayer("UI"); return _layerUIS; } }

    public static int layerMarkersS { get { if (_layerMarkersS == 0) _layerMarkersS = LayerMask.NameToLayer("markers"); return _layerMarkersS; } }

    public static int layerSectionS { get { if (_layerSectionS == 0) _layerSectionS = LayerMask.NameToLayer("sectionCut"); return _layerSectionS; } }

    public static int layerRulerS { get { if (_layerRulerS == 0) _layerRulerS = LayerMask.NameToLayer("ruler"); return _layerRulerS; } }

    public static int maskOnlyScene
    {
        get
        {
            // Clears the bits of the markers, sectionCut, ruler and UI layers and keeps every
            // other layer; for example, if markers were layer 8, bit 256 would be cleared.
            return ~(1 << layerMarkersS | 1 << layerSectionS | 1 << layerRulerS | 1 << layerUIS);
        }
    }

    /// <summary>
    /// The UI path goes through GetHitByCamPos, so a hit on a non-horizontal surface is also
    /// remembered in lastSceneClick.
    /// </summary>
    public static void Click(Vector2 positionUI)
    {
        var hitData = GetHitByUIPos(positionUI);
        Click(hitData);
    }

    /// <summary>
    /// The VR ray goes straight to GetHitByRay, so unlike the UI path it never updates
    /// lastSceneClick.
    /// </summary>
    public static void ClickVR(Ray ray)
    {
        GetHitByRay(ray, out var hitData);
        Click(hitData);
    }

    /// <summary>
    /// A Control-click on an issue marker does nothing, because TryGetClickedObjectOrClash yields
    /// no object for ISSUE hits.
    /// </summary>
    public static void Click(Hit3D hitData)
    {
        if (IsMultiselectClick)
            MultiselectClick(hitData);
        else
            NotMultiselectClick(hitData);
    }

    /// <summary>
    /// Either Control key counts, and it is read at the moment of the click.
    /// </summary>
    static bool IsMultiselectClick => Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);

    #region context menu 3d

    /// <summary>
    /// The model must exist and have at least one selected entity.
    /// </summary>
    public static bool SecondClickCanOpenProperties()
    {
        var model = SceneBuilder.Instance?.TreeModel;
        return model != null && model.CountSelected > 0;
    }

    /// <summary>
    /// On a tablet, a far single selection is brought into view first. The custom action, and in
    /// forced VR the GUI, follow only when something is selected.
    /// </summary>
    public static void SecondClickStrategy(System.Action custom)
    {
        FocusOnSingleObjectIfTabletAndDistanceIsFar();

        if (SecondClickCanOpenProperties())
        {
            custom?.Invoke();

            if (VRManager.VRForced)
            {
                Singleton<VRGUI>.Instance.ShowGuiIfItsHidden();
            }
        }
    }

    public static void FocusOnSingleObjectIfTabletAndDistanceIsFar()
    {
        if (GlobalObservers.Is_Tablet.Value)
        {
            var model = SceneBuilder.Instance?.TreeModel;
            if(model != null && model.CountSelected == 1)
            {
                model.GetIsSelectedAABB(out Vector3 bbMin, out Vector3 bbMax);
                Vector3 center = (bbMin + bbMax) / 2f;
                // Size is half the box diagonal. For bbMin (0,0,0) and bbMax (2,2,2), the center
                // is (1,1,1) and the size is about 1.73, so the camera refits only when the center
                // is more than about 6.93 away.
                float size = Vector3.Distance(bbMin, bbMax) / 2f;

                if ((center - UnityHelpers.CameraTransform.position).magnitude - size > 3 * size)
                {
                    aux.Singleton<AdvancedCamera>.Instance.FitCameraByAABB(UnityHelpers.CameraTransform.forward, bbMin, bbMax, immediately: false);
                }
            }
        }
    }


    /// <summary>
    /// Resolves the clicked scene object to an entity according to the selection-resolution type.
    /// An empty EntityID leaves the selection unchanged.
    /// </summary>
    static void ClickSelect(NN<Obj> sceneObj, bool isMultiselect, SelectionResolver.SelectionResolutionType selectionType)
    {
        var model = SceneBuilder.Instance?.TreeModel;
        if(model != null)
        {
            EntityID entityId = model.EntityIDbyObj(sceneObj.nn, selectionType);
            if (!entityId.IsEmpty)
            {
                bool needSaveInInpection = false;
                bool isSelected = model.GetIsSelected(entityId);

                // In multiselect mode the entity's selection is toggled inside a
                // CollectChangedVisualState scope. It becomes the last-interacted entity only when
                // it is being added.
                if (isMultiselect)
                {
                    using(new CollectChangedVisualState(false))
                    {
                        if (!isSelected)
                            model.SetLastInteracted(entityId);

                        model.SetIsSelected(entityId, !isSelected);
                    }

                    // Only an entity that has just been selected is reported to ObjectsTree;
                    // deselecting one is not.
                    needSaveInInpection = !isSelected;
                }
                else
                {
                    // A plain click replaces the whole selection, and the entity is always
                    // reported to ObjectsTree.
                    SelectOnlyThis(entityId);
                    needSaveInInpection = true;
                }

                if (needSaveInInpection)
                {
                    var p = HelperV5.GetPath(entityId);
                    LSingleton<ObjectsTree>.Instance.HandleUserSelectedElementInScene(p);
                }
            }
        }
    }

    /// <summary>
    /// Right-clicking an entity that is already selected keeps the current selection, so a
    /// multi-selection survives while the context menu opens on it.
    /// </summary>
    public static void RightClickSelect(NN<Obj> sceneObj, SelectionResolver.SelectionResolutionType selectionType)
    {
        var model = SceneBuilder.Instance?.TreeModel;
        if(model != null)
        {
            EntityID entityId = model.EntityIDbyObj(sceneObj.nn, selectionType);

            if (!entityId.IsEmpty)
            {
                bool needSaveInInpection = false;

                if (!model.GetIsSelected(entityId))
                {
                    SelectOnlyThis(entityId);
                    needSaveInInpection = true;
                }

                if (needSaveInInpection)
                {
                    var p = HelperV5.GetPath(entityId);
                    LSingleton<ObjectsTree>.Instance.HandleUserSelectedElementInScene(p);
                }
            }
        }

    }

    public static void ClickAndShowContextMenu(Vector2 positionUI, System.Func<List<ContextMenu_3D.DropdownActon>> actionsGetter)
    {
        // If SceneBuilder.Instance is null, the lifted comparison is false, so this branch runs as
        // though nothing were selected. An object is auto-selected only when the selection is
        // empty.
        if (!(SceneBuilder.Instance?.TreeModel.CountSelected > 0))
        {
            NN<Obj>? clickedObject = TryGetClickedObjectOrClash(GetHitByUIPos(positionUI));

            if (clickedObject.HasValue)
            {
                var selectionType = SettingsService.Instance.CurrentSettings.SelectionResolution.Value;

                Clicks3DHelper.RightClickSelect(clickedObject.Value, selectionType);
            }
        }


        // The actions are built after any auto-selection, so the menu reflects the entity just
        // selected.
        var actons = actionsGetter.Invoke();
        contextMenu.Show(positionUI, actons);
    }

    /// <summary>
    /// The numbers passed as id group the entries (0, 2, 5, 10, 15). Most entries need a selection;
    /// Show All is always added, and Select Clashes depends only on a clash operation existing.
    /// </summary>
    public static List<ContextMenu_3D.DropdownActon> Get3DMenuActions(System.Action ShowPropertiesAction = null, System.Action OpenMultiselectModeAction = null)
    {
        var dropdownActons = new List<ContextMenu_3D.DropdownActon>();

        // A missing SceneBuilder makes the lifted comparison false, so it counts as no selection.
        bool anySelected = SceneBuilder.Instance?.TreeModel.CountSelected > 0;
        bool canManageObjectProperties = GlobalObservers.isAssignOrManageObjectPropertiesEnabled.Value && anySelected;

        int id = 0;

        if (anySelected)
        {
            // Only Hide shows its hotkey in its label.
            string hotkey = null;
            {
                hotkey = Input2.GetHideUnhideHotKeyString();
            }

            dropdownActons.Add(CreateContextMenuVisualOperation(id, VisualOperationEnum.Hide, hotkey));
            dropdownActons.Add(CreateContextMenuVisualOperation(id, VisualOperationEnum.Isolate));
            dropdownActons.Add(CreateContextMenuVisualOperation(id, VisualOperationEnum.IsolateInTransparency));
        }


        id = 2;

        if(anySelected)
        {
            dropdownActons.Add(CreateContextMenuVisualOperation(id, VisualOperationEnum.Transparent));
            dropdownActons.Add(CreateContextMenuVisualOperation(id, VisualOperationEnum.Color));
        }
        

        id = 5;

        if (anySelected)
        {
            dropdownActons.Add(new ContextMenu_3D.DropdownActon(UserText.FocusOnObjects, ContextMenu_FocusOnCurrentSelection, id));
        }

        if (anySelected)
        {
            dropdownActons.Add(new ContextMenu_3D.DropdownActon(UserText.FitSectionBox, PutSectionBoxAroundSelectedObjects, id));
        }

        // The Switchback label gets its hotkey appended, for example "Caption (K)" when the hotkey
        // string is "K".
        if (Input2.IsSwitchbackPlatform)
        {
            var hotkey = Input2.GetSwitchbackHotKeyString();
            var sbButtonName = SwitchbackHelper.GetSwitchbackCaption() + $" ({hotkey})";
            
                       
            dropdownActons.Add(new ContextMenu_3D.DropdownActon(sbButtonName, () =>
                {
                    SwitchbackHelper.SwitchbackCurrentViewOrMessage(StatActionType.SwitchBackByKey);
                }, id));
        }

        if (LSingleton<ClashOperation>.Instance.Exists)
        {
            dropdownActons.Add(new ContextMenu_3D.DropdownActon(UserText.SelectClashes, () => { ContextMenu_SelectClashes(); }, id));
        }

        id = 10;


        // Show Properties appears only when the caller supplies an action for it.
        if (anySelected && ShowPropertiesAction != null)
        {
            dropdownActons.Add(new ContextMenu_3D.DropdownActon(UserText.ShowProperties, () => { ShowPropertiesAction.Invoke(); }, id));
        }

        if(canManageObjectProperties)
        {
            dropdownActons.Add(new ContextMenu_3D.DropdownActon(UserText.Properties_AddCustomProperty, ContextMenu_AddCustomProperty, id));
        }

        if (anySelected)
        {
            dropdownActons.Add(new ContextMenu_3D.DropdownActon(UserText.UnloadLinks, ContextMenu_UnloadLinksByCurrentSelection, id));
            dropdownActons.Add(new ContextMenu_3D.DropdownActon(UserText.UnloadOtherLinks, ContextMenu_UnloadAllLinksExceptCurrentSelection, id));
        }

        // Show All is the one entry added whatever the selection state.
        dropdownActons.Add(CreateContextMenuVisualOperation(id, VisualOperationEnum.ShowAll));

        if (anySelected)
        {
            dropdownActons.Add(new ContextMenu_3D.DropdownActon(UserText.UnselectAll, ContextMenu_UnselectAll, id));
        }


        id = 15;

        // Multiselect mode is offered only on tablets and only when the caller provides the
        // action. The statistic is recorded before the action runs.
        if(GlobalObservers.Is_Tablet.Value && OpenMultiselectModeAction != null)
        {
            dropdownActons.Add(new ContextMenu_3D.DropdownActon(UserText.EnterMultiselectMode, () => {
                Statistics.AddStat(StatActionType.MultiselectMode);
                OpenMultiselectModeAction();
            },id));
        }

        return dropdownActons;
    }

    static void ContextMenu_UnselectAll()
    {
        Statistics.AddStat(StatActionType.UnselectAllByContextMenu);

        SceneBuilder.Instance?.TreeModel.UnSelectedAll();
    }

    static void ContextMenu_UnloadAllLinksExceptCurrentSelection()
    {
        Statistics.AddStat(StatActionType.ToolUnloadOtherLinks);

        HelperV5.UnloadAllLinksExceptCurrentSelection();
    }

    static void ContextMenu_UnloadLinksByCurrentSelection()
    {
        Statistics.AddStat(StatActionType.ToolUnloadLinks);

        HelperV5.UnloadLinksByCurrentSelection();
    }

    static void ContextMenu_AddCustomProperty()
    {
        Statistics.AddStat(StatActionType.AddCustomPropertyByContectMenu);

        HelperV5.AddCustomPropertyToSelectedEntities();
    }

    /// <summary>
    /// async void lets this be used as a plain menu callback. The statistic is recorded before the
    /// clash selection is awaited.
    /// </summary>
    static async void ContextMenu_SelectClashes()
    {
        Statistics.AddStat(StatActionType.SelectClashesByContextMenu);

        await LSingleton<ClashOperation>.Instance.SelectClashesAndExpandToSelectionAsync();
    }

    static void ContextMenu_FocusOnCurrentSelection()
    {
        Statistics.AddStat(StatActionType.FocusOnObjects);
        HelperV5.FocusOnCurrentSelection();
    }

    /// <summary>
    /// Builds the menu label from the operation's user text, with the hotkey in parentheses when
    /// one is given. The action captures op, so each entry runs its own operation.
    /// </summary>
    static ContextMenu_3D.DropdownActon CreateContextMenuVisualOperation(int groupID, VisualOperationEnum op, string hotkey = null)
    {
        var str = UserText.GetVisualOperationName(op);

        if(!string.IsNullOrEmpty(hotkey))
        {
            str = $"{str} ({hotkey})";
        }

        return new ContextMenu_3D.DropdownActon(str, () => { ContextMenu_SelectedVisual(op); }, groupID);
    }

    /// <summary>
    /// Color and Transparent open a picker instead of applying anything. Isolate-in-transparency
    /// uses its default data, and every other operation is applied without parameters.
    /// </summary>
    static void ContextMenu_SelectedVisual(VisualOperationEnum op)
    {
        if (op == VisualOperationEnum.Color)
            ShowColorPopup();
        else if (op == VisualOperationEnum.Transparent)
            ShowTransparentContextMenu();
        else
        {
            if(op == VisualOperationEnum.IsolateInTransparency)
                DoVisualOP(VisualOpData.DefaultIsolateInTransparency());
            else
                DoVisualOP(VisualOpData.CreateParametless(op));
        }

        // The statistic is recorded for every operation, including the two that only open a popup.
        Statistics.AddVisualOPStat(StatActionType.VisualOperationByContextMenu, op);
    }

    /// <summary>
    /// The transparency menu opens at the current mouse position, converted from screen to UI
    /// coordinates, rather than at the original click position.
    /// </summary>
    static void ShowTransparentContextMenu()
    {
        var pos = (Vector2)Input.mousePosition;
        var posUI = UnityHelpers.AdoptScreenToUI(pos);
        contextMenuTransparency.Show(posUI, DoTransparencyVisualOperation);
    }

    static void ShowColorPopup()
    {
        // The instant callback does nothing; only reset and color selection apply visual
        // operations.
        System.Action AOnInstant = () => { };

        System.Action AOnReset = () => DoVisualOP(VisualOpData.CreateParametless(VisualOperationEnum.ResetColor));

        System.Action<Color32> AOnColorSelected = (Color32 color) => { DoVisualOP(VisualOpData.CreateColor(color)); };

        ui5.ColorPickerScreen.Instance.OpenWithLastUsedColor(AOnInstant, AOnReset, AOnColorSelected);
    }

    /// <summary>
    /// A null level means the user chose to reset transparency.
    /// </summary>
    static void DoTransparencyVisualOperation(TransparencyV5.Level? level)
    {
        if(level.HasValue)
        {
            DoVisualOP(VisualOpData.CreateTransparency(level.Value));
        }
        else
        {
            DoVisualOP(VisualOpData.CreateParametless(VisualOperationEnum.ResetTransparency));
        }
    }

    static void DoVisualOP(VisualOpData op)
    {
        AppearanceProfilerController.DoVisualOperationS(op);
    }

    static void PutSectionBoxAroundSelectedObjects()
    {
        var model = SceneBuilder.Instance?.TreeModel;
        if (model != null && model.CountSelected > 0)
        {
            model.GetIsSelectedAABB(out Vector3 bbMin, out Vector3 bbMax);

            // An empty selection box is skipped, so no section box is fitted and no statistic is
            // recorded.
            if (!CameraHelper.IsCubeEmpty(bbMin, bbMax))
            {
                Singleton<SectionBoxModel>.Instance.CutObjectsByBox(bbMin, bbMax, true);
                Statistics.AddStat(StatActionType.CutSelected);
            }
        }
    }

    /// <summary>
    /// The selected entity becomes the last-interacted one even when the selection itself is left
    /// unchanged.
    /// </summary>
    static void SelectOnlyThis(EntityID entityId)
    {
        var model = SceneBuilder.Instance?.TreeModel;
        if (model != null)
        {
            using (new CollectChangedVisualState(false))
            {
                SetLastInteracted(entityId);

                // The entity is already the only selected one, so the steps that unselect
                // everything and reselect it are skipped.
                if (model.CountSelected == 1 && model.GetIsSelected(entityId))
                    return;

                model.UnSelectedAll();

                model.SetIsSelected(entityId, true);
            }
        }
    }

    static void SetLastInteracted(EntityID entityId)
    {
        var model = SceneBuilder.Instance?.TreeModel;
        if(model != null)
        {
            var li = model.LastInteracted;
            // The model is written only when the last-interacted entity is missing or different.
            if (!li.HasValue || !li.Value.Equals(entityId))
            {
                model.SetLastInteracted(entityId);
            }
        }
    }

    #endregion

    /// <summary>
    /// Returns true when an object or clash was hit and selected. Any other hit, including null,
    /// clears the selection and returns false.
    /// </summary>
    public static bool ClickObjectOrUnselectAll(Hit3D hitData)
    {
        bool handled;
        NN<Obj>? clickedObject = TryGetClickedObjectOrClash(hitData);
        if (clickedObject.HasValue)
        {
            handled = true;
            SelectionResolver.SelectionResolutionType selectionType = SettingsService.Instance.CurrentSettings.SelectionResolution.Value;
            ClickSelect(clickedObject.Value, false, selectionType);
        }
        else
        {
            handled = false;
            using (new CollectChangedVisualState(false))
            {
                SceneBuilder.Instance?.TreeModel.UnSelectedAll();
            }
        }
        return handled;
    }

    /// <summary>
    /// Only scene objects and clash objects yield a candidate; issue, sheet-tile and null hits pass
    /// null to TryCreate.
    /// </summary>
    public static NN<Obj>? TryGetClickedObjectOrClash(Hit3D hitData)
    {
        SceneBuilder.Obj clickedObject = null;
        if(hitData != null)
        {
            if (hitData.hitType == Hit3DType.SCENE_OBJ)
            {
                // The as cast gives null if sceneObj is not a SceneBuilder.Obj.
                clickedObject = hitData.sceneObj as SceneBuilder.Obj;
            }
            else if (hitData.hitType == Hit3DType.CLASH_OBJECT)
            {
                clickedObject = hitData.clashObj;
            }
        }

        return NN<Obj>.TryCreate(clickedObject);
    }

    public static Hit3D GetHitByUIPos(Vector2 positionUI)
    {
        var positionCamera = (Vector3)UnityHelpers.AdoptUIToCamera(positionUI);
        return GetHitByCamPos(positionCamera);
    }

    /// <summary>
    /// Holds the most recent scene or clash hit whose surface normal is not purely vertical, such
    /// as a wall rather than a floor.
    /// </summary>
    public static Hit3D lastSceneClick { get; private set; }

    /// <summary>
    /// The UI position has already been converted to camera pixels, so ScreenPointToRay can be used
    /// directly.
    /// </summary>
    public static Hit3D GetHitByCamPos(Vector3 positionCamera)
    {
        GetHitByRay(UnityHelpers.Camera3d.ScreenPointToRay(positionCamera), out var hit);

        UpdateLastSceneNotVerticalClick(hit);

        return hit;
    }

    static void UpdateLastSceneNotVerticalClick(Hit3D hitData)
    {
        if (hitData != null)
        {
            if (hitData.hitType == Hit3DType.CLASH_OBJECT || hitData.hitType == Hit3DType.SCENE_OBJ)
            {
                // A normal of (0,1,0) or (0,-1,0), as on a floor or ceiling, is skipped, while
                // (0.1,0.99,0) is stored.
                if (Mathf.Abs(hitData.normal.x) > 0 || Mathf.Abs(hitData.normal.z) > 0)
                {
                    lastSceneClick = hitData;
                }
            }
        }
    }

    /// <summary>
    /// Unlike GetHitByRay, this ignores issue markers. It raycasts scene objects with a mask that
    /// still allows the ruler and UI layers, and also tests the sheet-tile layer. The nearer of the
    /// two hits wins.
    /// </summary>
    public static bool GetHitForIssuePosition(Ray ray, out Hit3D hit)
    {
        hit = null;

        List<Hit3D> testHits = new List<Hit3D>();

        var far = UnityHelpers.Camera3d.farClipPlane;

        bool anyFallTrough = testHits.Exists(h => h.fallThrough);
        if (!anyFallTrough)
        {
            // ~ ( markersLayer + sectionLayer )
            var pickMask = ~(1 << layerMarkersS | 1 << layerSectionS);
            {
                var sceneHitObj = SceneBuilder.Instance;
                if (sceneHitObj != null && sceneHitObj.Raycast(ray, out var objHit, far, pickMask, true, SettingsService.ignoreTransparentOnClick))
                {
                    testHits.Add(new Hit3D
                    {
                        distance = objHit.distance,
                        fallThrough = false,
                        normal = objHit.backface?-objHit.normal:objHit.normal,
                        color = Color.blue,
                        hitType = Hit3DType.SCENE_OBJ,
                        sceneObj = objHit.obj,
                    });
                }
            }
            if (Physics.Raycast(ray, out var tileHit, far, Singleton<SceneSheet>.Instance.layerSheetTiles))
            {
                testHits.Add(new Hit3D
                {
                    distance = tileHit.distance,
                    fallThrough = false,
                    normal = tileHit.normal,
                    color = Color.blue,
                    hitType = Hit3DType.SHEET_TILE,
                });
            }
        }

        //Sort hits by distance
        if (testHits.Count > 0)
        {
            // After sorting, the first element is taken as the chosen hit.
            testHits.Sort();
            hit = testHits[0];
        }
        return hit != null;
    }


    /// <summary>
    /// Issue markers are tested first. A clash marker returns immediately; any other issue competes
    /// with the scene-object hit, and the nearest hit after sorting is returned. Returns false with
    /// a null hit when nothing is hit.
    /// </summary>
    public static bool GetHitByRay(Ray ray, out Hit3D hit)
    {
        hit = null;

        List<Hit3D> testHits = new List<Hit3D>();

        var far = UnityHelpers.Camera3d.farClipPlane;

        if (Physics.Raycast(ray, out var hit1, far, 1 << layerMarkersS))
        {
            // The collider may sit on a child of the issue object, so the parent chain is searched
            // too.
            var issue = hit1.collider.GetComponent<SceneIssueBase>();
            if (issue == null)
                issue = hit1.collider.GetComponentInParent<SceneIssueBase>();

            if (issue != null)
            {
                Hit3D hitData = new Hit3D
                {
                    distance = hit1.distance,
                    fallThrough = issue.IsClash(),
                    normal = hit1.normal,
                    color = issue.GetColor(),
                    hitType = Hit3DType.ISSUE,
                    issueObj = issue,
                };

                testHits.Add(hitData);
                // A clash marker takes priority over any geometry behind it.
                if (issue.IsClash())
                {
                    hit = hitData;
                    return true;
                }
            }
        }

        // The scene raycast runs only when no collected hit is marked fallThrough.
        bool anyFallTrough = testHits.Exists(h => h.fallThrough);
        if (!anyFallTrough)
        {
            {
                var sceneObj = SceneBuilder.Instance;
                // maskOnlyScene keeps markers, section cuts, rulers and UI from blocking the pick.
                // Backface hits have their normal flipped so that it faces the ray.
                if (sceneObj != null && sceneObj.Raycast(ray, out var objHit, far, maskOnlyScene, true, SettingsService.ignoreTransparentOnClick))
                {
                    testHits.Add(new Hit3D
                    {
                        distance = objHit.distance,
                        fallThrough = false,
                        normal = objHit.backface ? -objHit.normal : objHit.normal,
                        color = Color.blue,
                        hitType = Hit3DType.SCENE_OBJ,
                        sceneObj = objHit.obj,
                    });
                }
            }
        }

        //Sort hits by distance
        if (testHits.Count > 0)
        {
            testHits.Sort();
            hit = testHits[0];
        }
        return hit != null;
    }

    /// <summary>
    /// Moves the camera near the hit surface and keeps its forward direction. It prefers a standing
    /// position above a nearby floor, and otherwise hovers off the surface along its normal.
    /// </summary>
    public static void TeleportByRay(Ray ray)
    {
        if (SceneBuilder.Instance != null && SceneBuilder.Instance.Raycast(ray, out var hit, SettingsService.ignoreTransparentOnClick)) {
            Vector3 normal = hit.normal;
            if (hit.backface)
                normal = -normal;

            float cameraHeight = Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight;

            Vector3? newPos = null;

            // With a camera height of 1.7, the downward probe starts 1.19 off the surface along
            // the normal.
            Ray rayFloor = new Ray(hit.point+0.7f*cameraHeight*normal, Vector3.down);
            if(SceneBuilder.Instance.Raycast(rayFloor, out var hit1, SettingsService.ignoreTransparentOnClick))
            {
                // The floor must lie within one camera height of the clicked point to count.
                if ( (hit1.point-hit.point).magnitude < cameraHeight)
                {
                    Ray rayHead = new Ray(hit1.point+Vector3.up*0.1f, Vector3.up);
                    bool rayHeadResult = SceneBuilder.Instance.Raycast(rayHead, out var hit2, SettingsService.ignoreTransparentOnClick);
                    // The head probe starts 0.1 above the floor. The camera stands at floor plus
                    // camera height only when there is no ceiling or the ceiling is more than a
                    // camera height above the floor.
                    if (!rayHeadResult || (rayHeadResult && (hit2.point - hit1.point).magnitude > cameraHeight))
                        newPos = hit1.point + Vector3.up * cameraHeight;
                }
            }

            // Fallback when no usable floor is found: hover 0.7 camera heights off the clicked
            // surface.
            if (newPos == null)
                newPos = hit.point + normal*0.7f*cameraHeight;

            var d = UnityHelpers.Camera3d.transform.forward;

            UnityHelpers.SetCameraTransformation(newPos.Value, d, Vector3.up);
        }
    }

    /// <summary>
    /// Copies the point and distance, and flips the normal of a backface hit so it faces the
    /// viewer.
    /// </summary>
    public static UnityEngine.RaycastHit Convert(SceneBuilder.RaycastHitObj hitObj)
    {
        return new UnityEngine.RaycastHit
        {
            point = hitObj.point,
            normal = hitObj.backface ? -hitObj.normal : hitObj.normal,
            distance = hitObj.distance
        };
    }

    /// <summary>
    /// Also returns the three vertices of the hit triangle for snapping. The RaycastHit is filled
    /// even when the raycast misses, so callers must check the returned bool.
    /// </summary>
    public static bool RaycastOnTriangle(Ray ray, int layersMask, bool ignoreTransparency, out UnityEngine.RaycastHit hit, out Vector3 v1, out Vector3 v2, out Vector3 v3)
    {
        var result = SceneBuilder.Instance.Raycast(ray, out var hitObj, UnityHelpers.Camera3d.farClipPlane, layersMask, ignoreTransparency, out v1, out v2, out v3);
        var normalCorrected = !hitObj.backface ? hitObj.normal : -hitObj.normal;
        hit = new UnityEngine.RaycastHit
        {
            point = hitObj.point,
            normal = normalCorrected,
            distance = hitObj.distance,
        };
        return result;
    }


    /// <summary>
    /// When nothing snaps, result is the original hit point and isSnapped is false.
    /// </summary>
    public static void SnapToTriangle(Vector3 hitPoint, float hitDistance, Vector3 v1, Vector3 v2, Vector3 v3, out Vector3 result, out bool isSnapped)
    {
        var res = SnapToTriangle(hitPoint, hitDistance, v1, v2, v3);
        result = res.HasValue ? res.Value.pos : hitPoint;
        isSnapped = res != null;
    }

    /// <summary>
    /// Snap radii scale with the hit distance. At distance 10 the vertex radius is 0.1 and the edge
    /// radius 0.08. The nearest vertex within its radius wins; edges are tried only if no vertex
    /// qualifies.
    /// </summary>
    public static SnapData? SnapToTriangle(Vector3 hitPoint, float hitDistance, Vector3 v1, Vector3 v2, Vector3 v3)
    {
        // Squared distances are compared throughout, so the radius is squared here.
        float snapDistanceSqr = hitDistance * snapPointK;
        snapDistanceSqr *= snapDistanceSqr;
        float minSqrDist = float.MaxValue;
        SnapData? result = null;

        void TestSnapToVertex(Vector3 testPosition, Vector3? edgeDirNorm)
        {
            float sqrMag = (hitPoint - testPosition).sqrMagnitude;
            if (sqrMag < snapDistanceSqr && sqrMag < minSqrDist)
            {
                minSqrDist = sqrMag;
                result = new SnapData(testPosition, edgeDirNorm);
            }
        }

        void TestVertex(Vector3 vertex) => TestSnapToVertex(vertex, null);
        TestVertex(v1);
        TestVertex(v2);
        TestVertex(v3);

        // The edge radius replaces the vertex radius before edge testing. minSqrDist is still
        // float.MaxValue at this point, because edges run only when no vertex matched.
        snapDistanceSqr = hitDistance * snapEdgeK;
        snapDistanceSqr *= snapDistanceSqr;
        // Each edge contributes the foot of the perpendicular from the hit point, if it lies
        // within the segment. The closest one within the edge radius wins and records the edge
        // direction.
        if(!result.HasValue)
        {
            void TestEdge(Vector3 edgeV1, Vector3 edgeV2)
            {
                var sp = SnapToEdge(hitPoint, edgeV1, edgeV2, out Vector3 edgeDir);
                if (sp.HasValue)
                {
                    TestSnapToVertex(sp.Value, edgeDir);
                }
            }
            TestEdge(v1,v2);
            TestEdge(v2,v3);
            TestEdge(v3,v1);
        }

        return result;
    }

    /// <summary>
    /// Works like SnapToTriangle for a single segment: its two endpoints are tested first, then, if
    /// snapToEdgeToo is set, the segment itself with the smaller edge radius.
    /// </summary>
    public static SnapData? SnapToEdge(Vector3 hitPoint, float hitDistance, Vector3 v1, Vector3 v2, bool snapToEdgeToo = true)
    {
        float snapDistanceSqr = hitDistance * snapPointK;
        snapDistanceSqr *= snapDistanceSqr;
        float minSqrDist = float.MaxValue;
        SnapData? result = null;

        void TestSnapToVertex(Vector3 testPosition, Vector3? edgeDirNorm)
        {
            float sqrMag = (hitPoint - testPosition).sqrMagnitude;
            if (sqrMag < snapDistanceSqr && sqrMag < minSqrDist)
            {
                minSqrDist = sqrMag;
                result = new SnapData(testPosition, edgeDirNorm);
            }
        }

        void TestVertex(Vector3 vertex) => TestSnapToVertex(vertex, null);
        TestVertex(v1);
        TestVertex(v2);

        if(!result.HasValue && snapToEdgeToo)
        {
            snapDistanceSqr = hitDistance * snapEdgeK;
            snapDistanceSqr *= snapDistanceSqr;
            void TestEdge(Vector3 pedgeV1, Vector3 edgeV2)
            {
                var sp = SnapToEdge(hitPoint, pedgeV1, edgeV2, out Vector3 edgeDir);
                if (sp.HasValue)
                {
                    TestSnapToVertex(sp.Value, edgeDir);
                }
            }
            TestEdge(v1, v2);
        }

        return result;
    }

    /// <summary>
    /// Projects v onto the line through e1 and e2 and returns the projected point only if it lies
    /// between them.
    /// </summary>
    public static Vector3? SnapToEdge(Vector3 v, Vector3 e1, Vector3 e2, out Vector3 edgeDirNormalized)
    {
        var edgeDir = e2 - e1;
        float edgeMagn = edgeDir.magnitude;
        edgeDirNormalized = edgeDir / edgeMagn;
        // vlen is the signed distance along the edge from e1. For e1 (0,0,0), e2 (2,0,0) and v
        // (0.5,1,0), it is 0.5, giving (0.5,0,0).
        float vlen = Vector3.Dot(edgeDirNormalized, v - e1);

        // A projection beyond either end, such as vlen 3 on an edge of length 2, returns null.
        if (vlen >= 0 && vlen <= edgeMagn)
            return e1 + edgeDirNormalized * vlen;

        return null;
    }

    /// <summary>
    /// The vertex radius is 1% of the hit distance and the edge radius 0.8%, so vertices attract
    /// from slightly farther away than edges.
    /// </summary>
    public const float snapPointK = 0.01f;
    public const float snapEdgeK = 0.008f;

    /// <summary>
    /// A null hit or a hit without an issue does nothing.
    /// </summary>
    public static void IssueClick(Hit3D hitData)
    {
        var targetMarker = hitData?.issueObj;

        if (targetMarker != null)
        {
            singleton<Markers2>().HandleMarkerMouseDown(targetMarker);

            // In forced VR the GUI is revealed for non-clash issues only.
            if(VRManager.VRForced && !targetMarker.IsClash())
				singleton<VRGUI>().ShowGuiIfItsHidden();
        }
    }

    /// <summary>
    /// Returns true whenever the hit resolves to an object or clash, even if ClickSelect then finds
    /// no entity for it.
    /// </summary>
    public static bool MultiselectClick(Hit3D hitData)
    {
        bool anySelectionChanged = false;

        NN<Obj>? clickedObject = TryGetClickedObjectOrClash(hitData);

        if (clickedObject.HasValue)
        {
            anySelectionChanged = true;
            var selectionType = SettingsService.Instance.CurrentSettings.SelectionResolution.Value;
            ClickSelect(clickedObject.Value, true, selectionType);
        }

        return anySelectionChanged;
    }

    static bool NotMultiselectClick(Hit3D hitData)
    {
        bool handled;

        // Issue hits go to the marker handler; everything else either selects an object or clears
        // the selection.
        if (hitData != null && hitData.hitType == Hit3DType.ISSUE)
        {
            IssueClick(hitData);
            handled = true;
        }
        else
        {
            handled = ClickObjectOrUnselectAll(hitData);
        }

        return handled;
    }

    /// <summary>
    /// The snapped position, plus an edge direction when the snap landed on an edge. Callers in
    /// this class pass no text, so snapText stays null.
    /// </summary>
    public struct SnapData
    {
        public readonly Vector3 pos;
        public readonly Vector3? snapLineDirectionNormalized;
        public readonly string snapText;

        /// <summary>
        /// An edge snap carries a direction and a vertex snap does not, so exactly one of these two
        /// properties is true.
        /// </summary>
        public bool IsSnappedToLine => snapLineDirectionNormalized.HasValue;

        public bool IsSnappedToPoint => !snapLineDirectionNormalized.HasValue;

        public SnapData(Vector3 pos, Vector3? snapLineDirectionNormalized, string snapText = null)
        {
            this.snapText = snapText;
            this.pos = pos;
            this.snapLineDirectionNormalized = snapLineDirectionNormalized;
        }
    }

}
