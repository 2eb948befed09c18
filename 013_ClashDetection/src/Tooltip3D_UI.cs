/*
 * Shows a tooltip listing name and value rows, either for a marker or for a scene object's quick
 * attributes. Show fills the property list and sets a dirty flag. Update then, at most once per
 * frame, measures the text to choose column widths and row heights, places the panel near the
 * given point inside the screen, repaints rows through pooled PropertyView instances keyed by row
 * index, and releases the views not repainted this frame. A row whose text exceeds its column
 * takes two lines, only ten lines fit, and overflow is replaced by an ellipsis row; hiding clears
 * the data and returns every view to the pool.
 */
using System.Collections.Generic;
using ui.common;
using aux;
using iGUI;
using services;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

/// <summary>Tooltip for issue marker</summary>
[RequireComponent(typeof (Area))]
public sealed class Tooltip3D_UI : MonoBehaviour
{
    [Header("Common")]
    [SerializeField] private Area panel;

    [Header("Properties")]
    [SerializeField] private Area content;
    [SerializeField] private PropertyView itemPrefab;

    /// <summary>
    /// One height per measured row, filled by ComputeHeights. Repaint iterates over this list
    /// rather than over properties, so it never touches more rows than were measured.
    /// </summary>
    private readonly List<float> rowHeights = new();
    private readonly List<Property> properties = new();
    /// <summary>
    /// A reused scratch list, because model2viewCache cannot be changed while it is being
    /// enumerated.
    /// </summary>
    private List<KeyValuePair<int, PropertyView>> obsoleteNodes = new();

    private bool _isVisible;
    private Area holder;
    /// <summary>
    /// Maps a row index to the view that draws that row.
    /// </summary>
    private Dictionary<int, PropertyView> model2viewCache = new();

    private bool doesNeedRepaint;

    /// <summary>
    /// This limit counts lines, not rows; a wrapped row uses two lines.
    /// </summary>
    private const int maxVisibleLines = 10;
    private const float minLineHeight = 15;
    private const float maxLineHeight = 31;

    private Vector2 initialPosition;
    private float nameWidth;
    private float valueWidth;

    #region Public Properties

    public static Tooltip3D_UI Instance
    {
        get { return Singleton<Tooltip3D_UI>.Instance; }
    }

    public bool IsVisible
    {
        get { return _isVisible; }
        // A repaint is flagged only when the value actually changes.
        set
        {
            if (_isVisible == value)
            {
                return;
            }

            _isVisible = value;
            FireRepaintRequest();
        }
    }

    #endregion

    #region Repaint

    private void FireRepaintRequest()
    {
        doesNeedRepaint = true;
    }

    private void Repaint()
    {
        for (int index = 0, row = 0; row < rowHeights.Count && index < maxVisibleLines; row++)
        {
            float realHeight = rowHeights[row];
            int count = realHeight > minLineHeight ? 2 : 1;

            int nextIndex = index + count;
            bool isAfterLimit = nextIndex > maxVisibleLines;
            bool hasOverflow = nextIndex == maxVisibleLines && row < maxVisibleLines;
            bool withEllipsis = hasOverflow && count == 1;
            bool braked = hasOverflow && count == 2;

            Property attribute = isAfterLimit || withEllipsis ? Property.Ellipsis : properties[row];
            // A row that would pass the limit (for example index 9 with count 2) is shrunk to one
            // line and shown as the ellipsis.
            float realLineHeight = isAfterLimit || braked ? minLineHeight : realHeight;

            PropertyView view1 = GetView(row);
            view1.Repaint(row, nameWidth, valueWidth, realLineHeight, attribute);

            if (braked)
            {
                PropertyView view2 = GetView(row + 1);
                view2.Repaint(row + 1, nameWidth, valueWidth, minLineHeight, Property.Ellipsis);
            }

            index += count;
        }
    }

    /// <summary>
    /// Measuring refills rowHeights, nameWidth and valueWidth, so this must run before Repaint.
    /// Disabling the holder hides the whole tooltip.
    /// </summary>
    private void UpdateLayout()
    {
        if (IsVisible)
        {
            Vector2 size = EstimateOverlaySize(properties);
            Vector2 position = AdoptScreenPosition(initialPosition, size);
            Rect rect = new Rect(position, size);
            panel.positionAndSize = rect;
        }

        holder.enabled = IsVisible;
    }

    #endregion

    #region Monobehavior Methods

    private void Awake()
    {
        holder = GetComponent<Area>();
    }

    private void Update()
    {
        if (doesNeedRepaint)
        {
            // Order matters here. Layout sets the widths and heights, Repaint stamps the current
            // frame on each view it uses, and only then can ReleaseObsoleteNodes tell which views
            // are stale.
            UpdateLayout();

            if (IsVisible)
            {
                Repaint();
                ReleaseObsoleteNodes();
                panel.refreshRect();
            }
            else
            {
                // When hidden, the data is cleared and every view is returned to the pool.
                ResetView();
            }

            doesNeedRepaint = false;
        }
    }

    #endregion

    #region Public Methods

    public void Show(Vector2 positionUI, MarkerComponent issue)
    {
        ActualizeData(issue);
        Show(positionUI);
    }

    public void Show(Vector2 positionUI, SceneBuilder.TreeModelResultQuickAttribValues.Item item)
    {
        ActualizeData(item);
        Show(positionUI);
    }

    #endregion

    #region Private Methods and Coroutines

    private void Show(Vector2 position)
    {
        initialPosition = position;
        IsVisible = true;
        // The flag is set explicitly because the IsVisible setter only fires on a change; new data
        // shown while the tooltip is already visible still needs a repaint.
        FireRepaintRequest();
    }

    /// <summary>
    /// Places the panel gap units below the point and then corrects it against the screen edges.
    /// Every test uses the rect before any adjustment, and later assignments win. For example, with
    /// a point at y 700, a size of 300 by 120 and a ui3 height of 768, yMax is 844, so y becomes
    /// 700 − 120 − 24 = 556 and the panel sits above the point.
    /// </summary>
    private Vector2 AdoptScreenPosition(Vector2 initialPosition, Vector2 size)
    {
        // initial position, received from raycasting process is stored in screen space coordinate
        // need to convert it first to ui3, then rect size may be added, while it is reponsive and screen resolution agnostic
        
        initialPosition = UnityHelpers.screen2ui3(initialPosition);

        // The same value serves as the margin from the screen edges and as the vertical offset
        // from the point.
        const float gap = 24.0f;

        Vector2 position = initialPosition;
        position.y += gap;

        Rect rect = new Rect(position, size);

        if (rect.xMin < gap)
        {
            position.x = gap;
        }

        if (rect.xMax > UnityHelpers.ui3ScreenWidth)
        {
            position.x = UnityHelpers.ui3ScreenWidth - size.x - gap;
        }

        if (rect.yMin < gap)
        {
            position.y = gap;
        }

        if (rect.yMax > UnityHelpers.ui3ScreenHeight || rect.Contains(initialPosition))
        {
            position.y = initialPosition.y - size.y - gap;
        }

        return position;
    }

    /// <summary>
    /// Chooses the width between 250 and 386. When the texts are too wide, the inner width is split
    /// by the name and value ratio clamped to 1/3..3. For example, names of 120 and values of 400
    /// sum to 538 with padding. The width becomes 386, k = 0.3 is clamped to 1/3, nameWidth =
    /// min(368 × 0.25, 120) = 92, and valueWidth = 386 − 92 − 18 = 276. For names of 60 and values
    /// of 80 the sum is 158, so the width is 250 and valueWidth is 172.
    /// </summary>
    private Vector2 EstimateOverlaySize(IList<Property> properties)
    {
        // Clears rowHeights so that ComputeHeights appends a fresh set for this layout.
        ResetLayoutData();

        float maxNameWidth;
        float maxValueWidth;

        IList<Vector2> widths = GetMaxWidth(properties, out maxNameWidth, out maxValueWidth);

        float innerSpace = 18; // see default iGUI padding, margin and spaces for fonts
        float widthSum = maxNameWidth + maxValueWidth + innerSpace;
        float minWidth = 250;
        nameWidth = maxNameWidth;

        float width;

        const float maxWidth = 386;
        if (widthSum > maxWidth)
        {
            width = maxWidth;

            float k = maxNameWidth / maxValueWidth;
            k = Mathf.Clamp(k, 1.0f / 3.0f, 3.0f);

            // The name column takes its share of the inner width by the clamped ratio; Min keeps
            // the measured name width as the upper bound.
            nameWidth = Mathf.Min((width - innerSpace) * k / (1.0f + k), nameWidth);
        }
        else if (widthSum > minWidth)
        {
            width = widthSum;
        }
        else
        {
            width = minWidth;
        }

        valueWidth = width - nameWidth - innerSpace;

        // Heights are computed with the final column widths, so a row wraps only when one of its
        // measured texts exceeds its column.
        float valueHeight = ComputeHeights(widths, nameWidth, valueWidth);

        float bottomGap = 10;
        float height = valueHeight + bottomGap;
        return new Vector2(width, height);
    }

    /// <summary>
    /// Measures the first maxVisibleLines properties with the prefab's styles. It returns the name
    /// and value widths for each row along with the column maxima.
    /// </summary>
    private IList<Vector2> GetMaxWidth(IList<Property> properties, out float maxNameWidth, out float maxValueWidth)
    {
        maxNameWidth = 0;
        maxValueWidth = 0;

        List<Vector2> widths = new List<Vector2>();
        for (int index = 0; index < properties.Count && index < maxVisibleLines; index++)
        {
            Property attribute = properties[index];
            float width1 = itemPrefab.EstimateNameWidth(attribute.name);
            float width2 = itemPrefab.EstimateValueWidth(attribute.value);
            maxNameWidth = Mathf.Max(maxNameWidth, width1);
            maxValueWidth = Mathf.Max(maxValueWidth, width2);
            Vector2 e = new Vector2(width1, width2);
            widths.Add(e);
        }

        return widths;
    }

    /// <summary>
    /// A wrapped row is given maxLineHeight (two lines) and a plain row minLineHeight, with 2 units
    /// between rows. The cap of 168 equals ten one-line rows: 10 × 15 + 9 × 2.
    /// </summary>
    private float ComputeHeights(IList<Vector2> widths, float nameWidth, float valueWidth)
    {
        int realLines = 0;
        float height = 0;
        for (int index = 0; index < widths.Count && realLines < maxVisibleLines; index++)
        {
            Vector2 itemWidths = widths[index];
            bool needWrapping = itemWidths.x > nameWidth || itemWidths.y > valueWidth;
            float realLineHeight = needWrapping ? maxLineHeight : minLineHeight;

            rowHeights.Add(realLineHeight);
            height += realLineHeight;

            if (index > 0)
            {
                height += 2.0f; //spaceBetweenItems
            }

            // The loop stops after the row that reaches ten lines, so rowHeights can cover fewer
            // rows than properties holds.
            realLines += needWrapping ? 2 : 1;
        }

        height = Mathf.Min(height, 168);

        return height;
    }

    private void DumpObject(SceneBuilder.TreeModelResultQuickAttribValues.Item item)
    {
        bool first = true;
        string result = "";
        foreach (ralveto.Project.Props5.AttribValue attribValue in item.Props)
        {
            if (!first)
            {
                result += "\n";
            }

            string attrName = attribValue.Attrib.display_name + ":";
            string attrValue = UnitsConverter.FormatValueToString(attribValue.Value);
            result += attribValue.Attrib.category_display_name + " name: value";
            first = false;
        }

        Debug.LogWarning("show quick props of obj: \n" + result);
    }
    
    #endregion

    #region Data Extraction

    private void ResetLayoutData()
    {
        nameWidth = 0;
        valueWidth = 0;
        rowHeights.Clear();
    }

    /// <summary>
    /// Each attribute becomes a row made of its display name with a trailing colon and its value
    /// formatted by UnitsConverter.
    /// </summary>
    private void ActualizeData(SceneBuilder.TreeModelResultQuickAttribValues.Item item)
    {
        properties.Clear();
        foreach (ralveto.Project.Props5.AttribValue attribValue in item.Props)
        {
            string attrName = attribValue.Attrib.display_name + ":";

            string attrValue = UnitsConverter.FormatValueToString(attribValue.Value);

            AddProperty(attrName, attrValue);
        }
    }

    #endregion

    /// <summary>
    /// Gives the prefix for the header row; NONE or any unlisted type gives an empty string.
    /// </summary>
    private string Get_2D_3D_Type(vim.Marker marker){
        var idType = MarkersHelper.GetIdentificationType( marker);
        switch( idType ){
            case IssueTypeIdentification.BCF: return "BCF";
            case IssueTypeIdentification.TWO_D: return "2D";
            case IssueTypeIdentification.THREE_D: return "3D";
            case IssueTypeIdentification.NONE: default: break; 
            }
        return "";
    }

    /// <summary>
    /// Builds the marker rows: a header naming the type (with the ID when the project is remote),
    /// then the abbreviation for stamps, the assignee, the title and any tags.
    /// </summary>
    private void ActualizeData(MarkerComponent issue)
    {
        properties.Clear();
        vim.Marker markerData = issue.data;

        string _2D_3D = Get_2D_3D_Type( markerData);

        string objType;
        // The stamp check comes first, so a stamp is labelled Stamp even if it also has clashes.
        if (StampsHelper.IsStamp(markerData)) {
            objType = "Stamp";
        }
        else if ( MarkersHelper.HasClashes(markerData)) {
            objType = "Clash";
        }
        else { 
            objType = "Issue";
        }

        string id_prefix = string.IsNullOrEmpty(_2D_3D) ? string.Empty : _2D_3D ?? "";
        ralveto.Project project = LoadedProject.Instance;
        // The ID is shown only for a loaded project that is not local; otherwise the header row
        // has an empty value.
        bool showProjectProp = project != null && !project.IsLocal;
        // The space is added only after a non-empty prefix, giving either "3D Clash ID:" or "Clash
        // ID:".
        if( !string.IsNullOrEmpty(id_prefix) ) id_prefix += " ";
        if (showProjectProp){
            AddProperty(id_prefix + objType + " ID:", $"{markerData.Id}");
        }
        else{
            AddProperty(id_prefix + objType, "");
        }

        if (StampsHelper.IsStamp(markerData))
        {
            AddProperty("Abbreviation:", markerData.StampAbbr.ToUpper());
        }

        AddProperty("Assignee:", Singleton<AccountController>.Instance.GetUserName(markerData.Assigned));
        AddProperty("Title:", MarkersHelper.notNullTitle(markerData));
        // The Tags row is added only when the tag list exists and is not empty.
        if (markerData.Tags is { Count: > 0 }) AddProperty("Tags:", ListUtil.FormString(markerData.Tags));
    }

    private void AddProperty(string name, string value)
    {
        Property attribute = new Property(name, value);
        properties.Add(attribute);
    }

    #region Pool of Property Views

    /// <summary>
    /// Relies on Repaint having stamped every view it used in this frame. Views for rows beyond the
    /// current data keep an older frame number and are released. They are collected first because
    /// the dictionary cannot be modified while it is being enumerated.
    /// </summary>
    private void ReleaseObsoleteNodes()
    {
        foreach (var pair in model2viewCache)
        {
            if (pair.Value.WasRenderedInFrame < Time.renderedFrameCount)
            {
                obsoleteNodes.Add(pair);
            }
        }

        if (obsoleteNodes.Count == 0)
        {
            return;
        }

        foreach (var pair in obsoleteNodes)
        {
            pair.Value.Release();
            model2viewCache.Remove(pair.Key);
        }

        obsoleteNodes.Clear();
    }

    private void ResetView()
    {
        properties.Clear();
        ReleaseNodes();
    }

    private void ReleaseNodes()
    {
        foreach (var pair in model2viewCache)
        {
            pair.Value.Release();
        }

        model2viewCache.Clear();
    }

    private PropertyView GetViewFromCache(int nodeId)
    {
        if (model2viewCache.TryGetValue(nodeId, out PropertyView result))
        {
            return result;
        }

        return null;
    }

    /// <summary>
    /// Reuses the view already bound to this row index, or spawns one from the prefab and registers
    /// it under that index.
    /// </summary>
    private PropertyView GetView(int id)
    {
        PropertyView result = GetViewFromCache(id);
        if (result != null)
        {
            return result;
        }

        result = Build();
        if (result == null)
        {
            return null;
        }

        // Passing false keeps the prefab's local coordinates, so the row is laid out relative to
        // the content area.
        result.transform.SetParent(content.transform, false);

        model2viewCache.Add(id, result);

        return result;
    }

    private PropertyView Build()
    {
        return itemPrefab.Spawn();
    }

    #endregion
}
