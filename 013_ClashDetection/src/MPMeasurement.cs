/*
 * Wraps a MeasurementShape as an editable markup, forwarding geometry, texts and most style values
 * to the inner shape while owning the selection lines and snap markers drawn for it. Edits move
 * vertices through SetPosition on the inner data, and StartCreating and EndCreating bracket
 * interactive drawing by toggling IsCreating, selection display and render updates. DrawSelection
 * runs only when selectionChanged is set: it resizes the pooled lines to the edge count, spawns
 * snap markers matching the helper positions while snapping is on, and then positions lines and
 * handles. Snap markers are recycled when snapping is turned off, on ClearView and on
 * ReleaseSelection.
 */
using System.Collections.Generic;
using markup;
using Measurements2D;
using vim;
using UnityEngine;
using markup.create;
using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;

public class MPMeasurement : EditableMarkupShapeBase<MeasurementShape>
{
    /// <summary>
    /// Position snapshot used by GetCurrentPositionData and SetPositionFromData. The constructor
    /// copies each element into a new array, so later edits to the shape's vertices do not change a
    /// stored snapshot.
    /// </summary>
    public class PositionData : IPositionData
    {
        public Vector2[] vertices;

        public PositionData(Vector2[] pvertices)
        {
            vertices = new Vector2[pvertices.Length];
            for (int i = 0; i < pvertices.Length; i++)
            {
                vertices[i] = pvertices[i];
            }
        }
    }

    /// <summary>
    /// Returns the inner shape's own array, not a copy, so writing into it changes the shape
    /// directly.
    /// </summary>
    public Vector2[] vertices => innerData.vertices;
    
    public override StatActionType? StatisticsEvent => null;

    private ISnap[] spawnedSnap;

    public List<ISelectionLine> spawnedLines = new List<ISelectionLine>();

    private bool drawSnap = false;

    public MPMeasurement(MeasurementShape innerData, IUIData auxData) : base(innerData, auxData)
    {
        LoadProps();
    }

    public string Name => innerData.ShapeName;
    public bool CanShiftSnapOnEdit => innerData.CanShiftSnappingOnEdit;
    public bool CanAngleSnappingOnTablet => innerData.CanAngleSnappingOnTablet;
    
    /// <summary>
    /// Example: [(0,0),(1,1),(1,1)] gives true; an array with fewer than two vertices gives false.
    /// </summary>
    public bool IsLastTwoVerticesEquals()
    {
        return vertices.Length >= 2 &&
               vertices[vertices.Length - 2].Equals(vertices[vertices.Length - 1]);
    }
    
    /// <summary>
    /// Needs at least one vertex, since an empty array makes the index throw. The new point is
    /// written into the shared array and then that same array is passed to SetPosition.
    /// </summary>
    public void TrySetPositionOfLastPoint(Vector2 point)
    {
        if (!vertices[vertices.Length - 1].Equals(point))
        {
            vertices[vertices.Length - 1] = point;
            SetPosition(vertices);
        }
    }

    public void SubsctibeToInspector(Measurements2D.MeasurementInspector inspector)
    {
        innerData?.SubscribeToInspector(inspector);
    }
    
    public void UnsubscribeFromInspector(Measurements2D.MeasurementInspector inspector)
    {
        innerData?.UnsubscribeFromInspector(inspector);
    }

    public void RebuildTexts()
    {
        innerData.RebuildTexts();
    }
    
    public void AddTextsRawDataToList(List<IRawData> list)
    {
        innerData.AddTextsRawDataToList(list);
    }

    public void AddLinesRawDataToList(List<IRawData> list)
    {
        innerData.AddLinesRawDataToList(list);
    }

    /// <summary>
    /// Shows the selection while drawing and passes false to ForceSetUpdateRenderShape for the
    /// duration of creation.
    /// </summary>
    public void StartCreating()
    {
        innerData.IsCreating = true;
        ShowSelection = true;
        ForceSetUpdateRenderShape(value: false);
    }

    /// <summary>
    /// Reverses StartCreating: turns snapping off, which recycles markers, hides the selection,
    /// re-enables render updates on both the wrapper and the inner shape, and rebuilds the texts
    /// after clearing them.
    /// </summary>
    public void EndCreating()
    {
        innerData.IsCreating = false;
        SetIsDrawSnap(false);
        ShowSelection = false;
        UpdateRenderShape = true;
        innerData.ClearText();
        innerData.RebuildTexts();
        innerData.UpdateRenderShape = true;
    }

    #region MarkupSpawnElementProtocol

    /// <summary>
    /// Snap markers are recycled here because base cleanup does not know about them.
    /// </summary>
    public override void ClearView()
    {
        if (spawnedSnap != null)
        {
            foreach (var snap in spawnedSnap)
            {
                snap.Recycle();
            }
            spawnedSnap = null;
        }
        
        base.ClearView();
    }
    
    #endregion
    
    /// <summary>
    /// Setting the flag marks selectionChanged so the next DrawSelection redraws. Turning it off
    /// recycles the markers immediately rather than waiting for that redraw.
    /// </summary>
    public void SetIsDrawSnap(bool value)
    {
        if (drawSnap == value)
        {
            return;
        }
        drawSnap = value;
        
        selectionChanged = true;
        if (!value && spawnedSnap != null)
        {
            RecycleSnap();
        }
    }
    
    private void RecycleSnap()
    {
        if (spawnedSnap != null)
        {
            foreach (var snap in spawnedSnap)
            {
                snap.Recycle();
            }
            spawnedSnap = null;
        }  
    }
    
    #region Inspector stuff

    public override void CallInspector(IHasInspectors inspectors, bool dummyInspector, InspectorOpenData openData)
    {
    }
    #endregion

    #region Edit stuff

    /// <summary>
    /// Handles outside the vertex range are ignored. vertCopy is the same array as the inner
    /// shape's vertices, so the assignment already changes the shape before SetPosition receives
    /// it.
    /// </summary>
    public override void DragHandle(Vector2 start, Vector2 finish, int handle)
    {
        if (handle < 0 || handle >= innerData.vertices.Length)
        {
            return;
        }

        Vector2[] vertCopy = vertices;
        vertCopy[handle] = finish;
        
        innerData.SetPosition(vertCopy);
    }

    #endregion

    #region Selection stuff

    /// <summary>
    /// Skipped unless something set selectionChanged, and the flag is cleared before redrawing.
    /// </summary>
    public override void DrawSelection()
    {
        if (!selectionChanged)
        {
            return;
        }
        selectionChanged = false;
        
        Edge[] localEdges = new Edge[innerData.edges.Length];
        for (int i = 0; i < localEdges.Length; i++)
        {
            localEdges[i] = innerData.edges[i];
        }
        
        // Lines are respawned only when the edge count changes; for example, going from three
        // edges to four recycles all three lines, spawns four and sets refreshRect.
        if (spawnedLines.Count != localEdges.Length)
        {
            foreach (var line in spawnedLines)
            {
                line.Recycle();
            }
            spawnedLines.Clear();
            for (int i = 0; i < localEdges.Length; ++i)
            {
                var line = uidata.SpawnLine();
                spawnedLines.Add(line);
            }
            refreshRect = true;
        }
        
        if (!drawSnap && spawnedSnap != null)
        {
            RecycleSnap();
        }

        // Snap markers are drawn only while snapping is on and the shape has at least one vertex.
        if (drawSnap && vertices.Length != 0)
        {
            Vector2[] helpersN = innerData.GetHelpersPosition();

            // Snaps are sized from the helper count and respawned when that count changes.
            if (spawnedSnap != null && spawnedSnap.Length != helpersN.Length)
            {
                RecycleSnap();
            }
            if (spawnedSnap == null)
            {
                spawnedSnap = new ISnap[helpersN.Length];
                for (int i = 0; i < helpersN.Length; i++)
                {
                    spawnedSnap[i] = uidata.SpawnSnap();
                }
            }
        
            for (int i = 0; i < helpersN.Length; ++i)
            {
                // Helper positions are converted with relative2gui before the markers are placed.
                spawnedSnap[i].SetPosition(relative2gui(helpersN[i]));
            }
        }

        PositionLines(localEdges, spawnedLines);

        if (isHandlesVisible)
        {
            RedrawHandles();
        }
    }
    
    /// <summary>
    /// handleIndex.val indexes the vertex array directly, matching InnerGetHandlesCount, which
    /// reports one handle per vertex.
    /// </summary>
    public override Vector2 GetHandlePosition(HandleIndex handleIndex)
    {
        return vertices[handleIndex.val];
    }

    public override Vector2 GetMassCenter()
    {
        return aux.MarkupHelper.Math2d.GetMassCenter(vertices);
    }

    public override void Move(Vector2 offset)
    {
        innerData.Move(offset);
    }
    
    protected override void ReleaseSelection()
    {
        base.ReleaseSelection();
        this.RecycleItems(spawnedLines);
        RecycleSnap();
    }

    #endregion
    
    /// <summary>
    /// Returns null unless there are more than two vertices, so a two-point measurement produces no
    /// position data.
    /// </summary>
    protected override IPositionData GetCurrentPositionData()
    {
        if (vertices != null && vertices.Length > 2)
        {
            return new PositionData(vertices);
        }
        return null;
    }

    /// <summary>
    /// Null input and data of any other IPositionData type are ignored.
    /// </summary>
    public override void SetPositionFromData(IPositionData pData)
    {
        PositionData data = pData as PositionData;
        if (data != null)
        {
            SetPosition(data.vertices);
        }
    }

    public void SetPosition(Vector2[] vertices)
    {
        innerData.SetPosition(vertices);
    }

    protected override int InnerGetHandlesCount()
    {
        return vertices.Length;
    }

    public override void SaveProps()
    {
        innerData?.SaveProps();
    }

    public override void LoadProps()
    {
        innerData?.LoadProps();
    }

    public override IPinMarkup As2DPin()
    {
        return null;
    }
    
    /// <summary>
    /// text, textSize, textAlignment, eStrokeType and the arrow properties are plain
    /// auto-properties kept only on this wrapper. eTextColor, stroke, fill and opacity values pass
    /// through to the inner shape.
    /// </summary>
    public override string text { get; set; }
    public override ColorTypeEnum eTextColor
    {
        get => innerData.eTextColor;
        set => innerData.eTextColor = value;
    }
    public override float textSize { get; set; }
    public override TextAlignmentEnum textAlignment { get; set; }
    public override float strokeThickness
    {
        get => innerData.strokeThickness;
        set => innerData.strokeThickness = value;
    }
    public override Color strokeColor => innerData.strokeColor;
    public override ColorTypeEnum eStrokeColor
    {
        get => innerData.eStrokeColor;
        set => innerData.eStrokeColor = value;
    }
    public override LineTypeEnum eStrokeType { get; set; }
    public override Color fillColor => innerData.fillColor;
    public override ColorTypeEnum eFillColor
    {
        get => innerData.eFillColor;
        set => innerData.eFillColor = value;
    }
    public override float opacity => innerData.opacity;
    public override OpacityTypeEnum eOpacity
    {
        get => innerData.eOpacity;
        set => innerData.eOpacity = value;
    }
    public override float arrowSize { get; set; }
    public override ArrowheadTypeEnum eArrowStart { get; set; }
    public override ArrowheadTypeEnum eArrowEnd { get; set; }
    public override bool CanEditText => false;
    public override bool Movable => true;
    /// <summary>
    /// Always reports false, and the setter discards any value.
    /// </summary>
    public override bool hasCalloutBorder
    {
        get { return false; }
        set { }
    }
}
