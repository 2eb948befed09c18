/*
 * Places a 2D button over each cropped viewport of a sheet image. When a button is clicked while
 * the overlay is visible, it loads the 3D scene and opens that viewport as a section cut. Refresh
 * recycles the old buttons and spawns new ones inside movableContainer, which SetImageRect keeps
 * aligned with the displayed image. Only click and double-click are handled; every other gesture
 * returns false. The button list is the state shared by Refresh, Clear and the click handler.
 */
using application.logic;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using aux;
using static ralveto.Project;

public class OverlayTo3DButtons : MonoBehaviour, IGestureHandler
{
    private List<Data> port3dButtons = new List<Data>();
    [SerializeField]
    private GameObject container;
    [SerializeField]
    private RectTransform movableContainer;
    [SerializeField]
    private OverlayButton2D prefab;

    bool _visible;
    public bool Visible
    {
        get => _visible;
        set
        {
            _visible = value;
            container.SetActive(value);
        }
    }

    public bool Click(Vector2 mouse) => Visible && ClickAction(mouse);
    public bool DoubleClick(Vector2 mouse) => Visible && ClickAction(mouse);
    public bool ZoomGesture(Vector2 center, float value) => Wheel(center, value);
    public bool Wheel(Vector2 center, float value) => false;
    public bool BlockMouseDown(Vector2 mouse) => false;
    public bool Press(Vector2 mouse) => false;
    public bool Hover(Vector2 mouse) => false;
    public bool DragStart(Vector2 fromMouse, Vector2 delta) => false;
    public void Drag(Vector2 mouse, Vector2 delta) { }
    public void FinishDrag() { }

    public void SetImageRect(Rect rect)
    {
        // The rect's y is negated, so a distance measured downward from the top becomes a negative
        // anchored offset in UI space.
        movableContainer.anchoredPosition = new Vector2(rect.position.x, -rect.position.y);
        movableContainer.sizeDelta = rect.size;
    }

    public void Refresh(Sheet sheetDoc, ISheetView sheetView)
    {
        // Clears first, so the previous sheet's buttons are recycled even when the new sheet is
        // null or has no outline, which leaves the overlay empty.
        Clear();
        if (sheetDoc?.sheet == null || sheetView == null) return;
        var sheet = sheetDoc.sheet;
        if (sheet.outline == null) return;
        // Viewports without a crop box get no button.
        foreach (var view in sheet.viewPorts)
            if (view.cropBox != null)
            {
                var r = SheetsHelper.GetPortRectUV(sheet, view);
                var btn = prefab.Spawn(movableContainer);
                btn.SetPosition(r.position);
                port3dButtons.Add(new Data(sheetDoc, view, btn));
            }

    }

    public void Clear()
    {
        foreach (var elem in port3dButtons)
            elem.button.Recycle();
        port3dButtons.Clear();
    }

    bool ClickAction(Vector2 mousepos)
    {
        // The mouse position is converted before hit-testing, so it must arrive in the same UI
        // space that handlers receive.
        mousepos = UnityHelpers.AdoptUIToScreen(mousepos);
        foreach (var elem in port3dButtons)
            if (elem.button.IsClicked(mousepos))
            {
                // The first button hit wins, and the click is reported as handled at once. The 3D
                // view opens only if the scene loader reports Loaded.
                Scene3DHelper.LoadTheSceneIfNotLoaded(state =>
                {
                    if (state == SceneLoader.StateEnum.Loaded)
                        StartCoroutine(OpenSheetIn3d(elem.sheetDoc, elem.port));
                });
                return true;
            }
        return false;
    }

    IEnumerator OpenSheetIn3d(Sheet sheetDoc, vim.SViewPort port)
    {
        Statistics.AddStat(vim.StatActionType.SOViewIn3D);
        Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SECTION_CUT;
        
        // Two frames pass after switching to the section-cut state before the plane is computed.
        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();
        SheetsHelper.GetSheetPlaneExtended(sheetDoc, port, out var plane, out var scale);

        Singleton<SectionPlaneModel>.Instance.SetSectionPlane(plane, scale);  // should be before SetSheet
        Singleton<SceneSheet>.Instance.SetSheet(sheetDoc, port, true);
    }

    /// <summary>
    /// Pairs each spawned button with the sheet and viewport it opens, so Clear can recycle it and
    /// ClickAction knows what to open.
    /// </summary>
    struct Data
    {
        public readonly Sheet sheetDoc;
        public readonly vim.SViewPort port;
        public readonly OverlayButton2D button;

        public Data(Sheet sheetDoc, vim.SViewPort port, OverlayButton2D button)
        {
            this.sheetDoc = sheetDoc;
            this.port = port;
            this.button = button;
        }
    }
}
