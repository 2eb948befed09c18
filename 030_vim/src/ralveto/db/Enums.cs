// New in the build: written from its callers (the ralveto.db enum members used in 030).
namespace ralveto.db
{
    // The values below are stored in the project databases (ProjectRev, Document, DocumentPart,
    // DocumentContent and Content rows): append new members, never reorder.

    /// <summary>
    /// Branch of a revision. Queries rely on the order: "branch_type &lt;= viewer" takes main and viewer
    /// revisions, and a revision of type X also sees the types below X (Project.query_branch_type).
    /// </summary>
    public enum ProjectBranchType
    {
        main,
        viewer,
        import,
        unstable,
        cloud,
        // 031: incoming revisions of an update until every step is done; a branch while its final commit runs
        COMMITED_AS_OLD,
        CURRENT_ARCHIVED,
        // 028: a revision kept to recover from; the scene processor falls back to it when no main revision holds the document
        Recovery,
        Main = main,
        VIEWER = viewer,
        // 028: the revision an import writes into
        Draft = import,
    }

    public enum DocumentType
    {
        cad,
        sheet,
        view,
        track,
        folder,
    }

    public enum DocumentPartType
    {
        cad_part,
        sheet,
        view,
        instance_cad_part,
    }

    /// <summary>
    /// Kind of a DocumentContent row. SIZE stays last: it counts the kinds and marks "no kind".
    /// </summary>
    public enum DocumentContentType
    {
        path,
        body,
        link,
        property,
        user_property,
        import,
        cad_part_scene_definition,
        cad_part_scene_items,
        cad_part_scene_texs,
        cad_part_scene_texs_dxt,
        cad_part_scene_texs_pvrtc,
        cad_part_scene_texs_hires,
        cad_part_scene_texs_dxt_hires,
        COMPUTABLE_DATA,
        SIZE
    }

    /// <summary>
    /// Format of a sheet body (DocumentContent.sub_type); the sheet values are those of Sheet.BodyTypeEnum (Tiles 1, PDF 2, DWF 3), which the code casts to and from.
    /// </summary>
    public enum DocumentContentSubType
    {
        _default,
        sheet_tiles,
        sheet_pdf,
        sheet_dwf,
        svg,
    }

    /// <summary>
    /// Kind of a project-wide Content row.
    /// </summary>
    public enum ContentType
    {
        thumb,
        user_props,
        e_settings,
        e_sky,
        e_watermark,
        scene_desc,
        v_model,
        v_scene,
        v_scene_definition,
        v_scene_items,
        v_scene_property,
        v_scene_lights,
        v_scene_texs,
        v_scene_texs_dxt,
        v_scene_texs_pvrtc,
        ana_cde,
        iam_cde,
        spa_cde,
        xlsx_cde,
        cad_model,
        cad_model_item_caches,
        camera,
        csv,
        viewpoints,
        images,
        glb_model,
        mws,
        EditorSettings = e_settings, LMSettingsJSON = e_settings,
    }

    /// <summary>
    /// Node kind of the model hierarchy (the node-type attribute of an entity).
    /// </summary>
    public enum HierarchyNodeType
    {
        Unknown,
        Geometry,
        Composite,
        Group,
        Insert,
        Layer,
        Collection,
        Instance,
        Partition,
        Level,
        Mesh,
        Object,
        Model,
        Project,
        Document,
        Sheet,
        Room,
        Element,
        Family,
        Folder,
        Revit,
    }
}
