/*
 * Manages the builder's lifetime and its clipping, culling and render-mode state. Open closes any
 * builder held in THIS, makes this one current, loads each project CAD into a new TreeModelScene
 * with rollback on failure, then sets the project offset. Close disposes database handles, stops
 * the worker thread and clears the statics. Clipping methods write shader globals and keep
 * IsSectionClipping, IsClippingCube, IsMapClipping and _clipping in step. ToggleClipping switches
 * the shader keyword and the settings it overrides, and raises the static events.
 * GetMaterialPropertyBlock turns a visible-color code into a shared property block.
 */
using aux;
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using vim;
using Object = UnityEngine.Object;
using static aux.UnityHelpers;
using ResultInfo = amazon.lib.ResultInfo;
using Result = amazon.lib.Result;
using Severity = messagesqueue.Severity;
using Vector3 = UnityEngine.Vector3;

sealed public partial class SceneBuilder
{
    /// <summary>
    /// Returns THIS, which Open sets and Close clears; Open does not assign Instance, and Close
    /// clears both.
    /// </summary>
    public static SceneBuilder Handle => THIS;

    /// <summary>
    /// Singleton. def: SceneBuilder.Handle
    /// </summary>
    public static SceneBuilder Instance { get; private set; }

    public ralveto.Project project { get; private set; }

    /// <summary>
    /// Starts with an empty collect list and points the worker thread's BVH and point-cloud
    /// callbacks, and collect's BVH callback, at this builder's methods.
    /// </summary>
    public SceneBuilder()
    {
        collect = new Collect() { Items = new List<ObjID>() };

        thread.BvhFProcessObject = threadBvhFuncObject;
        thread.PointCloudTreeFProcessObject = threadPointCloudTreeFProcessObject;
        collect.BvhProcess = collectBvhItem;
    }

    public ResultInfo Open(ralveto.Project project)
    {
        // Only one builder is current: the previous one is closed first, which also clears THIS.
        if (THIS != null)
            THIS.Close();

        try
        {
            THIS = this;

            this.project = project;

            using (var lsw = new ralveto.Utils.LogStopwatch("SceneBuilder.Open Cads"))
            {
                nodes_world_transform.Clear();

                TreeModelScene treeModel = new TreeModelScene(THIS);
                treeModelSceneImpl = treeModel;

                cads = new List<Cad>();
                instanceCadParts = new List<InstanceCadPart>();
                // Slot 0 holds a null placeholder, so real indices into instanceCadParts start at
                // 1.
                instanceCadParts.Add(null);     // zero index doesn't use

                List<ralveto.Project.Cad> cadProps = project.Prj4_GetCads();
                int i = 0;
                try
                {
                    foreach (ralveto.Project.Cad cadProp in cadProps)
                    {
                        using (new ralveto.Utils.LogStopwatch($"cad #{i++}"))
                        {
                            Cad cad = new Cad(this);
                            // A CAD whose props fail to open is skipped with nothing to roll back.
                            if (cad.OpenProps(cadProp))
                            {
                                amazon.lib.Log.Write($"cadName='{cad.Name}'");
                                cads.Add(cad);

                                // Remembered so entries appended during a failed AddCad can be
                                // removed. Example: 5 entries before and 8 after gives
                                // RemoveRange(5, 3).
                                int instanceCadPartsIndexFirst = instanceCadParts.Count;

                                if (!treeModel.AddCad(cad))
                                {
                                    cads.Remove(cad);
                                    int instanceCadPartsLen = instanceCadParts.Count - instanceCadPartsIndexFirst;
                                    if (instanceCadPartsLen > 0)
                                        instanceCadParts.RemoveRange(instanceCadPartsIndexFirst, instanceCadPartsLen);

                                    cad.CloseProps();
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception while loading CADs closes the whole builder, so THIS and
                    // project end up null, and returns ProjErr_NotFound carrying the exception.
                    Close();
                    amazon.lib.Log.Write(e.ToString());
                    return new ResultInfo(Result.ProjErr_NotFound, e.Message, e);
                }
                // Runs once, after all CADs are added, so the offset covers every loaded scene.
                FirstUpdateProjectOffset();
            }

            return ResultInfo.Ok;
        }
        catch (Exception e)
        {
            // Outer failures reset THIS without calling Close.
            THIS = null;
            amazon.lib.Log.Write(e.ToString());
            return new ResultInfo(Result.ProjErr_NotFound, e.Message, e);
        }
    }

    /// <summary>
    /// Зона видимости в метрах
    /// "Настройки сцены" -> "Зона видимости" cо="20"% i="0.25 * ZONE"
    /// </summary>
    public int visibility_zone;

    /// <summary>
    /// Максимум памяти всего
    /// "Настройки сцены" -> "Максимум_памяти" cм="2000"mb i="memory_max"
    /// </summary>
    public long _strategy_max_mem = 2000L * (1 << 20);

    /// <summary>
    /// Минимум памяти всего
    /// "Настройки сцены" -> "Минимум_памяти" cм="75"mb  i="memory_min"
    /// </summary>
    public long _strategy_min_mem = 75L * (1 << 20);

    /// <summary>
    /// Максимум памяти для видимости
    /// "Настройки сцены" -> "Максимум_памяти_видимость" cм="750"mb i="memory_frustum_max"
    /// </summary>
    public long _strategy_max_frustum_mem = 750L * (1 << 20);

    /// <summary>
    /// Минимум памяти для видимости
    /// "Настройки сцены" -> "Минимум_памяти_видимость" cм="75"mb i="memory_frustum_min"
    /// </summary>
    public long _strategy_min_frustum_mem = 75L * (1 << 20);

    /// <summary>
    /// Порог красный зоны памяти
    /// "Настройки сцены" -> "Порог_красный_зоны_памяти" cм="30"mb i="memory_red_zone"
    /// </summary>
    public int strategy_red_zone_mem = 30 * (1 << 20);

    /// <summary>
    /// Порог жёлтый зоны памяти
    /// "Настройки сцены" -> "Порог_жёлтый_зоны_памяти" cм="40"mb i="memory_yellow_zone"
    /// </summary>
    public int strategy_yellow_zone_mem = 40 * (1 << 20);

    /// <summary>
    /// Максимум объёма памяти для камеры
    /// "Настройки сцены" -> "Максимум_для_камеры" co="30"% i="0.1 * memory_max"
    /// </summary>
    public long strategy_max_camera_mem;

    Strategy strategy = new Strategy { lock_mem = new object() };

    public string lightingType = string.Empty;

    #region Thread

    /// <summary>
    /// Both events start unsignaled, so anything waiting on threadEvent or LoadListEvent blocks
    /// until one is set; the plane arrays, queues and lists are allocated once here.
    /// </summary>
    ThreadData thread = new ThreadData()
    {
        threadEvent = new AutoResetEvent(initialState:false),
        
        CameraPos = new Vector3(),
        FrustumPlanesClip1 = new Plane[7],
        FrustumPlanesClip6 = new Plane[12],

        priorityStackFB = new PriorityQueueFB(),
        walkerRoot = new WalkerRoot(),
        priorityStackGC = new PriorityQueueGC(),

        LoadListEvent = new AutoResetEvent(initialState:false),
        LoadList = new CycleListStruct<FragmentLoad>(),

        LoadingList = new CycleListStruct<FragmentLoad>(),
        PreLoadingList = new CycleListStruct<FragmentLoad>(),

        NativeTexturesWorkList = new CycleList<FragmentLoad>(),

        combineMap = new Dictionary<long, ThreadCombineSlot>(),
    };

    /// <summary>
    /// Pass-through to update.checkCameraEnable.
    /// </summary>
    public bool CheckCameraEnable
    {
        set
        {
            update.checkCameraEnable = value;
        }
        get
        {
            return update.checkCameraEnable;
        }
    }

    #endregion Thread

    #region Скриншот до загрузки сцены

    #region Скриншот когда нет free Fragment

    /// <summary>
    /// Phase queries return fixed values: no phases, count 0, PhaseIndex -1 for any name and
    /// PhaseName null for any index.
    /// </summary>
    public bool IsExistPhases => false;

    public int PhasesCount => 0;

    #endregion Скриншот когда нет free Fragment

    public int PhaseIndex(string phaseName)
    {
        return -1;
    }
    public string PhaseName(int phaseIndex)
    {
        return null;
    }



    #endregion


    #region Close

    /// <summary>
    /// The 3D binding is undone and tree-model work cancelled before the database handles go; each
    /// handle is nulled after Dispose, so a second Close does not dispose it again.
    /// </summary>
    public void Close()
    {
        bind3dBeforeClose();

        if (TreeModel != null)
            ((ISceneProps)TreeModel).Cancel(null);

        if (cads != null)
        {
            foreach (Cad cad in cads)
            {
                if (cad.dbc != null)
                {
                    cad.dbc.Dispose();
                    cad.dbc = null;
                }

                if (cad.instanceCadParts != null)
                    foreach (InstanceCadPart instanceCadPart in cad.instanceCadParts)
                    {
                        if (instanceCadPart.dbc != null)
                        {
                            instanceCadPart.dbc.Dispose();
                            instanceCadPart.dbc = null;
                        }
                    }
            }
        }

        // Shutdown of clash detection, clipping, the settings subscription, the thread and the
        // file map runs only when Instance is set; the fields below are cleared either way.
        if (Instance != null)
        {
            clashDetectClose();
            DisableClipping();

            SettingsService.Instance.CurrentSettings.OnDobleSidedMaterialsOptionWasChanged -= RefreshCulling;

            threadStop();
            fileMapManager.Reset();
        }

        cads = null;
        project = null;

        THIS = null;
        Instance = null;

        // Forces a collection after cads and project are dropped.
        GC.Collect();
    }

    #endregion Close

    #region Clipping Plane API

    #region Clipping Events

    /// <summary>
    /// Clipping is changing and we need to turn off clash detect (for example)
    /// </summary>
    public static event Action<bool> ClippingChanging;
    public static event Action<bool> ClippingModeChanged;
    static void SendClippingChanging(bool change)
    {
        if (ClippingChanging != null)
            ClippingChanging(change);
    }
    /// <summary>
    /// Refreshes the two presence props first: plane cut when clipping and section clipping are on
    /// without the cube, box cut when the cube is on; both are false without an Instance.
    /// </summary>
    static void SendClippingModeChanged(bool IsByMapClipping)
    {
        var instant = Instance;
        IsPlaneCutPresentProp.Value = instant != null && instant.Clipping && instant.IsSectionClipping && !instant.IsClippingCube;
        IsBoxCutPresentProp.Value = instant != null && instant.Clipping && instant.IsSectionClipping && instant.IsClippingCube;
        if (ClippingModeChanged != null)
            ClippingModeChanged(IsByMapClipping);
    }

    #endregion

    #region Clipping

    public bool Clipping => _clipping;

    /// <summary>
    /// Clipping Plane
    /// </summary>
    public Plane ClippingPlane => _clippingPlane;

    public ClippingBox clippingBox => _clippingBox;

    /// <summary>
    /// Expands each TwoPlanes into two Unity planes, (n, d1) at 2k and (-n, d2) at 2k+1, so three
    /// pairs give six. The same shared list is returned and overwritten on every read. It must
    /// already hold 2 × planes.Length entries, because only the indexer writes to it.
    /// </summary>
    public List<Plane> clippingBoxPlanes
    {
        get
        {
            TwoPlanes[] shortPlanes = _clippingBox.planes;
            for (int iK = 0; iK < shortPlanes.Length; iK++)
            {
                Plane p1 = new Plane(shortPlanes[iK].n, shortPlanes[iK].d1);
                Plane p2 = new Plane(-shortPlanes[iK].n, shortPlanes[iK].d2);

                _clippingBoxPlanes[2 * iK] = p1;
                _clippingBoxPlanes[2 * iK + 1] = p2;
            }
            
            return _clippingBoxPlanes;
        }
    }

    public bool IsSectionClipping { get; private set; }

    public bool IsClippingCube { get; private set; }

    public bool IsMapClipping { get; private set; }

    public float MapClippingLevel { get; private set; }

    /// <summary>
    /// Order: shader globals, section on, cube off, stored plane, then ToggleClipping; the using
    /// scope lasts until return, so all of it falls inside one V50.UndoRedo3D accumulation.
    /// </summary>
    public void SetClippingPlane(Vector3 normal, float D, bool silently = false)
    {
        using var accumulation = V50.UndoRedo3D.AccumulateChangesS();
        
        Shader.SetGlobalFloat("_ClipA1", normal.x);
        Shader.SetGlobalFloat("_ClipB1", normal.y);
        Shader.SetGlobalFloat("_ClipC1", normal.z);
        Shader.SetGlobalFloat("_ClipD1", D);
        Shader.SetGlobalFloat("_ClipD2", D + 20.0f);
        SetSectionClipping(clip:true, isByMapClipping: false);
        ToggleCubeCut(false);
        _clippingPlane.normal = normal;
        _clippingPlane.distance = D;

        ToggleClipping(enable:true, silently, false);
    }

    /// <summary>
    /// Изменяет состояние секционного отсечения и шлёт на него событие, если оно изменилось.
    /// </summary>
    /// <param name="isByMapClipping">Передаётся в событие об изменении режима отсечения.</param>
    void SetSectionClipping(bool clip, bool isByMapClipping)
    {
        var oldIsSectionClipping = IsSectionClipping;

        IsSectionClipping = clip;
        Shader.SetGlobalFloat("_IsSectionCut", clip ? 1.0f : 0.0f);

        // Если фактическое состояние сечения не изменилось - ничего не уведомляем.
        if (oldIsSectionClipping != IsSectionClipping)
        {
            SendClippingModeChanged(isByMapClipping);
        }
        // The env flag is set even when the state did not change.
        EnvClippingModeChanged();
    }

    void ToggleCubeCut(bool enabled)
    {
        // Same pattern as SetSectionClipping; cube changes always report isByMapClipping as false.
        var oldIsClippingCube = IsClippingCube;
        IsClippingCube = enabled;
        Shader.SetGlobalFloat("_IsCubeCut", enabled ? 1.0f : 0.0f);
        
        // Если фактическое состояние сечения не изменилось - ничего не уведомляем.
        if (oldIsClippingCube != IsClippingCube)
            SendClippingModeChanged(false);
       
        EnvClippingModeChanged();
    }

    /// <summary>
    /// Управляет состоянием секционного отсечения и шлёт на него событие->нотификацию перерисоваться. Уведомляет о своём состоянии только при наличии события.
    /// </summary>
    /// <param name="enable">Секционное отсечение выключено/включено.</param>
    /// <param name="silently">Если отсечение меняется, разослать слушателям событие о том, что нужно перерисоваться. И если отсечение выключилось, то и перерисоваться стоит (чтобы разморозить ненужные куски).</param>
    /// <param name="isByMapClipping">Состояние отсечения по карте - заморожен или разморожен <code>enable</code></param>
    void ToggleClipping(bool enable, bool silently, bool isByMapClipping)
    {
        // Fires before the early return: every enable request raises ClippingChanging(true) even
        // if clipping is already on, while a disable request raises ClippingChanging(false) only
        // while clipping is on.
        if (!silently)
        {
            if (enable)
                SendClippingChanging(true); // включение отсечения прерывает выделения и предлагает сохраниться
            else if (_clipping)
                SendClippingChanging(false);
        }

        // Without this return, a repeated enable would overwrite lastSSAO and lastEdgeEffect with
        // the already-disabled state.
        if (_clipping == enable)
        {
            return;
        }

        _clipping = enable;
        if (enable)
        {
            Shader.EnableKeyword("CLIPPING_PLANE");
            // Clipping forces culling off, which brings in the double-sided shader mode and half
            // transparency.
            IsCullingOn = false;
            lastSSAO = Singleton<SettingsService>.Instance.CurrentSettings.SSAO;
            Singleton<SettingsService>.Instance.CurrentSettings.SSAO = false;
            Singleton<SettingsService>.Instance.CurrentSettings.SSAOChangable = false;
            Singleton<SettingsService>.Instance.CurrentSettings.IsClippingActivated = true;

            // The edge component is fetched from the 3D camera once and then cached.
            if (edgeEffect == null && UnityHelpers.Camera3d != null)
            {
                edgeEffect = UnityHelpers.Camera3d.GetComponent<EdgeDetectEffectNormals>();
            }

            if (edgeEffect != null)
            {
                lastEdgeEffect = edgeEffect.enabled;
                edgeEffect.enabled = false;
            }
        }
        else
        {
            Shader.DisableKeyword("CLIPPING_PLANE");
            // Separate try blocks, so a failure restoring settings does not skip restoring the
            // edge effect, and neither failure skips RefreshCulling.
            try
            {
                if (Singleton<SettingsService>.Instance != null)
                {
                    Singleton<SettingsService>.Instance.CurrentSettings.SSAOChangable = true;
                    Singleton<SettingsService>.Instance.CurrentSettings.SSAO = lastSSAO;
                    Singleton<SettingsService>.Instance.CurrentSettings.IsClippingActivated = false;
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }

            try
            {
                if (edgeEffect != null)
                {
                    edgeEffect.enabled = lastEdgeEffect;
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }

            // Culling returns to what the double-sided setting dictates instead of staying forced
            // off.
            RefreshCulling();
        }

        SendClippingModeChanged(isByMapClipping);
        EnvClippingModeChanged();
    }

    public void TurnOffClippingHighlight()
    {
        SetClippingHighlightThickness(-1);
    }

    /// <summary>
    /// Near-equal values are ignored, so the global is pushed only on a real change;
    /// TurnOffClippingHighlight passes -1.
    /// </summary>
    public void SetClippingHighlightThickness(float thickness)
    {
        if (Mathf.Approximately(clippingHighlightThickness, thickness))
        {
            return;
        }

        clippingHighlightThickness = thickness;
        Shader.SetGlobalFloat("_HighlightThickness", clippingHighlightThickness);
    }

    /// <summary>
    /// Включает отсечение по карте
    /// </summary>
    /// <param name="ylevel">Уровень отсечения</param>
    public void SetMapClipping(float ylevel, bool silently = false)
    {
        // The level is stored and sent to the shader before clipping is enabled with
        // isByMapClipping true.
        IsMapClipping = true;
        MapClippingLevel = ylevel;
        Shader.SetGlobalFloat("_MapLevel", ylevel);
        Shader.SetGlobalFloat("_IsMapEnabled", 1.0f);
        ToggleClipping(enable: true, silently, isByMapClipping: true);
    }

    /// <summary>
    /// Выключает отсечение по карте (остальные режимы продолжают работать)
    /// </summary>
    public void DisableMapClipping(bool silently = false)
    {
        IsMapClipping = false;
        Shader.SetGlobalFloat("_IsMapEnabled", 0.0f);
        // Clipping as a whole stays on while section clipping is still active.
        if (!IsSectionClipping && !IsMapClipping)
        {
            ToggleClipping(enable: false, silently, isByMapClipping:true);
        }
    }

    public void DisableSectionClipping(bool silently = false)
    {
        // Section clipping is cleared first; clipping goes off only if map clipping is also off.
        using var accumulation = V50.UndoRedo3D.AccumulateChangesS();
        var isMapClipping = false;
        
        SetSectionClipping(clip: false, isMapClipping);
        if (!IsSectionClipping && !IsMapClipping)
        {
            ToggleClipping(enable: false, silently, isMapClipping);
        }
    }

    public void DisableClipping(bool silently = false)
    {
        // Section off, then map off; by then both flags are false, so DisableMapClipping has
        // already switched clipping off before the final ToggleClipping runs.
        bool IsByMapClipping = false;
        SetSectionClipping(clip: false, IsByMapClipping);
        DisableMapClipping(silently);
        ToggleClipping(enable: false, silently, IsByMapClipping);
    }

    /// <summary>
    /// P feeds clip slots A1 to D2, K feeds A3 to D4 and M feeds A5 to D6; the section and cube
    /// flags go on before the values are assigned through p for box planes 0, 1 and 2, and clipping
    /// is then enabled.
    /// </summary>
    public void SetClippingCube(
        Vector3 normal_P, float dp1, float dp2,
        Vector3 normal_K, float dk1, float dk2,
        Vector3 normal_M, float dm1, float dm2,
        bool silently = false)
    {
        using var accumulation = V50.UndoRedo3D.AccumulateChangesS();
        
        Shader.SetGlobalFloat("_ClipA1", normal_P.x);
        Shader.SetGlobalFloat("_ClipB1", normal_P.y);
        Shader.SetGlobalFloat("_ClipC1", normal_P.z);
        Shader.SetGlobalFloat("_ClipD1", dp1);
        Shader.SetGlobalFloat("_ClipD2", dp2);

        Shader.SetGlobalFloat("_ClipA3", normal_K.x);
        Shader.SetGlobalFloat("_ClipB3", normal_K.y);
        Shader.SetGlobalFloat("_ClipC3", normal_K.z);
        Shader.SetGlobalFloat("_ClipD3", dk1);
        Shader.SetGlobalFloat("_ClipD4", dk2);

        Shader.SetGlobalFloat("_ClipA5", normal_M.x);
        Shader.SetGlobalFloat("_ClipB5", normal_M.y);
        Shader.SetGlobalFloat("_ClipC5", normal_M.z);
        Shader.SetGlobalFloat("_ClipD5", dm1);
        Shader.SetGlobalFloat("_ClipD6", dm2);

        SetSectionClipping(clip: true, isByMapClipping: false);
        ToggleCubeCut(true);

        {
            TwoPlanes p = _clippingBox.planes[0];
            p.n = normal_P;
            p.d1 = dp1;
            p.d2 = dp2;
        }

        {
            TwoPlanes p = _clippingBox.planes[1];
            p.n = normal_K;
            p.d1 = dk1;
            p.d2 = dk2;
        }

        {
            TwoPlanes p = _clippingBox.planes[2];
            p.n = normal_M;
            p.d1 = dm1;
            p.d2 = dm2;
        }

        ToggleClipping(enable: true, silently, isByMapClipping: false);
    }

    #endregion Clipping

    #endregion

    #region Double-Sided materials

    /// <summary>
    /// Culling is on exactly when total double-sided materials are disabled; Close unsubscribes
    /// this handler from the settings event.
    /// </summary>
    void RefreshCulling()
    {
        IsCullingOn = !(SettingsService.Instance.CurrentSettings.AreTotalDobleSidedMaterialsEnabled);
    }

    /// <summary>
    /// Управляет отрисовкой задней стороны
    /// </summary>
    public bool IsCullingOn
    {
        get => _isCullingOn;
        // Same value does nothing; otherwise on sets _DoubleSidedGlobal to 0 and
        // transparencyFactor to 1.0, off sets 2 and 0.5, and both then request a render with true.
        set
        {
            if (_isCullingOn == value)
            {
                return;
            }

            _isCullingOn = value;
            if (_isCullingOn)
            {
                Shader.SetGlobalInt("_DoubleSidedGlobal", 0);
                transparencyFactor = 1.0f;
            }
            else
            {
                Shader.SetGlobalInt("_DoubleSidedGlobal", 2);
                transparencyFactor = 0.5f;
            }

            renderDisableScreenshotRequest(true);
        }
    }

    #endregion

    #region Working mode

    void EnvClippingModeChanged()
    {
        env.ClippingModeChanged = true;
    }

    public bool IsAviMode
    {
        get => _aviMode;
        // Entering the mode requests a render with false before the flag is set; leaving it only
        // clears the flag.
        set
        {
            if (_aviMode == value)
            {
                return;
            }

            if (value)
            {
                renderDisableScreenshotRequest(false);
            }

            _aviMode = value;
        }
    }

    /// <summary>
    /// Ready only in AVI mode, with the camera within 0.1 of env.CameraLastPosition, Euler angles
    /// within 0.001 of env.CameraLastRotation, and no scene streaming in progress.
    /// </summary>
    public bool IsAviModeFrameReady
    {
        get
        {
            if (!IsAviMode)
            {
                return false;
            }

            if (Vector3.Distance(env.CameraLastPosition, cameraTransform.position) >= 0.1f)
            {
                return false;
            }
            
            if (Vector3.Distance(env.CameraLastRotation.eulerAngles, cameraTransform.rotation.eulerAngles) >= 0.001f)
            {
                return false;
            }
            
            return !SceneStreamingInProgress;
        }
    }
    #endregion

    /// <summary>
    /// One block is shared by every GetMaterialPropertyBlock call, so a returned block is
    /// overwritten by the next call and must be applied before then.
    /// </summary>
    MaterialPropertyBlock tmpPropertyBlock = new MaterialPropertyBlock();

    /// <summary>
    /// Returns null when nothing needs overriding: not a clash, not transparent, not selected and
    /// not colored.
    /// </summary>
    MaterialPropertyBlock GetMaterialPropertyBlock(int visible_color, float transpFactor)
    {
        MaterialPropertyBlock propertyBlock = null;
        // Clash codes ignore transparency and set alpha to 0; a selected clash adds Color_Select
        // to the code's colour, component by component.
        if (VisibleColor.Clash(visible_color))
        {
            tmpPropertyBlock.SetFloat("_alphaBlendGlobal", 0.0f);

            if (VisibleColor.Selected(visible_color))
            {
                tmpPropertyBlock.SetColor("_ColorCoding", (UnityEngine.Color)Color_Select + (UnityEngine.Color)VisibleColor.Color32(visible_color));
            }
            else
            {
                tmpPropertyBlock.SetColor("_ColorCoding", VisibleColor.Color32(visible_color));
            }

            propertyBlock = tmpPropertyBlock;
        }
        else
        {
            // Alpha is scaled by transpFactor, so transparency 0.6 with a factor of 0.5 gives 0.3;
            // the colour resets to Color_None and may be replaced below.
            if (VisibleColor.Transparent(visible_color))
            {
                tmpPropertyBlock.SetFloat("_alphaBlendGlobal", VisibleColor.TransparentFloat(visible_color) * transpFactor);

                tmpPropertyBlock.SetColor("_ColorCoding", Color_None);
                propertyBlock = tmpPropertyBlock;
            }
            else
            {
                tmpPropertyBlock.SetFloat("_alphaBlendGlobal", 0.0f);
            }

            // Selection takes priority over the code's own colour; if neither applies, a
            // transparent block keeps Color_None.
            if (VisibleColor.Selected(visible_color))
            {
                tmpPropertyBlock.SetColor("_ColorCoding", Color_Select);
                propertyBlock = tmpPropertyBlock;
            }
            else if (VisibleColor.Colored(visible_color))
            {
                tmpPropertyBlock.SetColor("_ColorCoding", VisibleColor.Color32(visible_color));
                propertyBlock = tmpPropertyBlock;
            }
        }

        return propertyBlock;
    }
}
