/*
 * Sends the current 3D context, or an issue, back to the linked CAD application when that
 * application supports switchback, and builds the caption naming it.
 * SwitchbackCurrentViewOrMessage picks what to send in priority order: explicit entities, then the
 * tree selection, then the current clash issue, then clash automation objects, then just the view.
 * The work runs as a queued threaded operation through WindowWaitingForOperationsEnd.
 * HandleSwitchbackFinish reports the outcome. Settings is built once from the user settings and
 * kept in sync through their change events.
 */
using aux;
using DorviLin;
using settings;
using System.Collections.Generic;
using UnityEngine;
using ralveto.db;
using vim;
using VIM = vim;
using Switchback = vim.Switchback;
using PROJ = ralveto.Project.Props5;

public static class SwitchbackHelper
{
    /// <summary>
    /// The three user-configurable values follow later changes via OnChanged; the margin and the
    /// selection limit stay fixed.
    /// </summary>
    static SwitchbackHelper()
    {
        var settings = SettingsService.Instance.CurrentSettings;
        Settings = new Switchback3dSettings
        {
            BoxSide = settings.BoxSideForIssuesWithoutSection.Value,
            IncludeAllSelectedObjectsForIssues = settings.BoxMustIncludeAllSelectedObjectsForIssues.Value,
            UseNeighboringLevelsHeight = settings.BoxHeightDefinedByNeighboringLevels.Value,
            MarginAroundSelection = 1.312336f,
            SelectionLimit = 8000,
        };
        settings.BoxSideForIssuesWithoutSection.OnChanged += value => Settings.BoxSide = value;
        settings.BoxMustIncludeAllSelectedObjectsForIssues.OnChanged += value => Settings.IncludeAllSelectedObjectsForIssues = value;
        settings.BoxHeightDefinedByNeighboringLevels.OnChanged += value => Settings.UseNeighboringLevelsHeight = value;
    }

    public static Switchback3dSettings Settings { get; set; }

    public static string GetSwitchbackCaption()
    {
        var cadName = GetConnectedCadName();
        // With no supported CAD, the caption falls back to the generic text.
        return cadName == null ? UserText.Switchback : string.Format(UserText.SwitchbackToFormat, cadName);
    }

    public static string GetConnectedCadName()
    {
        // A missing viewer or a CAD without switchback support returns null. So does any CAD type
        // not listed below. Both Navisworks types share one name.
        if (ViewerMaster.Instance?.LinkedCadSupportsSwitchback != true)
            return null;
        switch (ViewerMaster.Instance?.LinkedCadType)
        {
            case AppType.Navisworks:
            case AppType.NavisworksCompat:
                return "Navisworks";
            case AppType.Revit:
                return "Revit";
            case AppType.Archicad:
                return "ArchiCAD";
            case AppType.Autocad:
                return "AutoCAD";
            case AppType.Bentley:
                return "Bentley";
            case AppType.Inventor:
                return "Inventor";
            case AppType.Tekla:
                return "Tekla";
            case AppType.VectorWorks:
                return "VectorWorks";
        }
        return null;
    }

    #region switchback
    public static void SwitchbackCurrentViewOrMessage(StatActionType statEvent) => SwitchbackCurrentViewOrMessage(overrideEntitiesToSelect: null, statEvent);
    static ClashOperation clashOperation => LSingleton<ClashOperation>.Instance;
    public static void SwitchbackCurrentViewOrMessage(List<PROJ.EntityID> overrideEntitiesToSelect, StatActionType statEvent)
    {
        // A missing viewer counts as unsupported: only the stat is recorded and a message is
        // shown.
        if (ViewerMaster.Instance?.LinkedCadSupportsSwitchback ?? false)
        {
            Statistics.AddStat(statEvent, "CAD", ViewerMaster.Instance?.LinkedCadType.ToString() ?? "");
            // The cut planes are read once here, and each 3D branch below reuses them.
            var cutPlanes = MarkersHelper.GetCurrentCut_VimPlanes();

            if (overrideEntitiesToSelect?.Count > 0)
            {
                SwitchbackCurrent3D(overrideEntitiesToSelect, cutPlanes);
                return;
            }

            var selection = new List<PROJ.EntityID>();
            // A null TreeModel leaves the selection empty, so control moves on to the issue
            // branch.
            SceneBuilder.Instance?.TreeModel?.GetAllSelected(selection);
            if (selection?.Count > 0)
            {
                SwitchbackCurrent3D(selection, cutPlanes);
            }
            else
            {
                var (issue, focus) = clashOperation.GetIssueOperation();
                if (issue != null)
                {
                    var cameraTransform = Markers2.RaycastAndGetVimCameraTransform();
                    // An issue always moves the camera, using a camera transform taken from a
                    // raycast.
                    SwitchbackIssue(issue, focus, moveCamera: true, cameraTransform);
                }
                else
                {
                    var cdObjects = clashOperation.GetCDAutomationOperation();
                    if (cdObjects?.Count > 0)
                    {
                        // The clash operation's section box is used only when there is no current
                        // cut.
                        SwitchbackCurrent3D(cdObjects, cutPlanes ?? clashOperation.GetSectionBox());
                    }
                    else
                    {
                        // With no entities, only the view state is sent.
                        SwitchbackCurrent3D(entitiesToSelect: null, cutPlanes);
                    }
                }
            }
        }
        else
        {
            Statistics.AddStat(statEvent, "CAD", "NONE");
            Trace.Information(string.Format(UserText.CadNotConnectedForSwitchback3DFormat, "\n\n"));
        }
    }

    static async void SwitchbackCurrent3D(List<PROJ.EntityID> entitiesToSelect, List<VIM::Marker.Plane> cutPlanes)
    {
        // The visual operations and camera transform are read inside the lambda, so they are taken
        // when the queued operation runs rather than when it is queued.
        var switchbackRes = await WindowWaitingForOperationsEnd.EnqueueThreadingOperation("SwitchbackCurrentView",
                                            cancel => SwitchbackCads.From3dRaw(entitiesToSelect, SceneBuilder.Instance?.TreeModel?.GetVisualOperations(), Markers2.RaycastAndGetVimCameraTransform(), cutPlanes, Settings, HandleSwitchbackFinish, cancel));
    }

    /// <summary>
    /// if focus and clashId variables are present it restore isolate states for clashtest
    /// </summary>
    public static async void SwitchbackIssue(VIM::Marker marker, ClashPair? clashId, bool moveCamera, VIM::Marker.CameraTransform camera = null)
    {
        if (marker == null)
            return;

        // A null viewer gives null here, and null ?? true is true, so a missing viewer returns
        // just like an unsupported CAD.
        if (!ViewerMaster.Instance?.LinkedCadSupportsSwitchback ?? true)
            return;

        var switchbackRes = await WindowWaitingForOperationsEnd.EnqueueThreadingOperation("SwitchbackIssue", cancel =>
        {
            // camera2 is null when moveCamera is false. Otherwise it is the given camera, or the
            // marker's own camera when none is given.
            var camera2 = moveCamera ? camera ?? marker.Camera : null;
            if (MarkersHelper.IsMarkerCreatedOnSheet(marker))//this is VDC issue!
                return SwitchbackCads.From2d(marker, null, HandleSwitchbackFinish, cancel);
            else if (MarkersHelper.HasClashes(marker))//this is clashtest issue!!!
            {
                List<vim.Marker.Plane> cuts; 
                // For clash issues, section cuts are dropped only when SceneBuilder exists, the
                // CAD type asks for no automatic sections, and no box cut is present. The sheet
                // and plain-issue paths always pass their own cuts.
                if (SceneBuilder.Instance != null && SwitchbackCads.DoNotCreateAutoSections(ViewerMaster.Instance.LinkedCadType) && !SceneBuilder.IsBoxCutPresentProp.Value)
                    cuts = null;
                else 
                    cuts = marker.Sectioncuts;
                return SwitchbackCads.From3dClash(marker, clashId, ClashSettings.Isolation, camera2, cuts, Settings, HandleSwitchbackFinish, cancel);
            }
            return SwitchbackCads.From3dIssue(marker, camera2, marker.Sectioncuts, Settings, HandleSwitchbackFinish, cancel);
        });
        Debug.Log($"switchback res: {switchbackRes}");
    }
    static void HandleSwitchbackFinish(Switchback.Result result)
    {
        // Only these two results get handling; any other result is ignored.
        if(result == Switchback.Result.NotAllowedPerspectiveView)
        {
            Trace.Warning("This operation is not allowed when Perspective View is shown in Revit.You must close or minimize current view.");
        }
        else if (result == Switchback.Result.NotFullyCompleted)
        {
            Statistics.AddStat(StatActionType.CAD_quadrantSwitchback_result_NotCompletelySelected, null);
        }
    }
    #endregion
}
