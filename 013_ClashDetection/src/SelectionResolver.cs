/*
 * Maps a picked entity to the entity that should actually be selected, according to a resolution
 * mode. Each resolver gets the entity's hierarchy path from the DB connection and scans it from
 * the last entry toward the first. It stops at Model or Layer nodes, depending on the mode. The
 * last-object resolver reads node types from the connection, and the others read them from
 * SceneProps. GroupResolveSelection hands a whole state set to the connection so that ancestors
 * are selected.
 */
using System.Linq;
using VIM = vim;
using PROJ = ralveto.Project.Props5;
using DB = ralveto.db;
using UnityEngine;
using aux;

/// <summary>
/// Helpers to select elements from 3D view
/// </summary>
public static class SelectionResolver
{
    /// <summary>
    /// HighestParent resolves the same way as LastObject. Geometry has no case and falls to
    /// default, which returns the entity unchanged.
    /// </summary>
    public enum SelectionResolutionType { LastObject, FirstObject, Geometry, Layer, File, HighestParent};
    public static SelectionResolutionType DEFAULT_SELECTON_RESOLUTION = SelectionResolutionType.FirstObject;

    public static PROJ.EntityID ResolveParentOfSelectedEntity(SelectionResolutionType type, PROJ.EntityID entity, PROJ.DBConnection dbc)
    {
        switch (type)
        {
            case SelectionResolutionType.FirstObject:
                return resolveFirstObjectSelection(entity, dbc);
            case SelectionResolutionType.LastObject:
            case SelectionResolutionType.HighestParent:
                return resolveLastObjectSelection(entity, dbc);
            case SelectionResolutionType.Layer:
                return resolveLayerSelection(entity, dbc);
            case SelectionResolutionType.File:
                return resolveFileSelection(entity, dbc);
            default:
                return entity;
        }
    }

    // when we need higheset parent element
    static PROJ.EntityID resolveLastObjectSelection(PROJ.EntityID entity, PROJ.DBConnection dbc)
    {
        var nodes = dbc.EntityPath(entity);
        // Scanning backward, each Object node overwrites highest, so the kept one is the Object
        // met last before a Model or Layer stops the scan. For example, [Model, Obj1, Obj2, Geo]
        // gives Obj1. With no Object, the last path entry is returned.
        PROJ.EntityID? highest = null;

        for (int i = nodes.Count - 1; i >= 0; i--)
        {
            var _entity = nodes[i];
            var nodeType = dbc.EntityNodeType(_entity);
            if (nodeType == DB::HierarchyNodeType.Object)
            {
                highest = _entity;
            }
            else if (nodeType == DB::HierarchyNodeType.Model ||
                     nodeType == DB::HierarchyNodeType.Layer)
            {
                break;
            }
        }

        return highest ?? nodes.Last();
    }

    // element right below the site, layer or file
    static PROJ.EntityID resolveFirstObjectSelection(PROJ.EntityID entity, PROJ.DBConnection dbc)
    {
        var nodes = dbc.EntityPath(entity);
        // lastRevOb trails the scan by one entry, so the entry after the first Model or Layer met
        // is returned. For example, [Model, A, B] gives A. If the last entry is itself a Model or
        // Layer, that entry is returned. With neither type present, the last entry is returned.
        var lastRevOb = nodes.Last();
        for (int i = nodes.Count - 1; i >= 0; i--)
        {
            var _entity = nodes[i];
            var nodeType = SceneProps.Instance.GetNodeType(_entity);
            if (nodeType == DB::HierarchyNodeType.Model || nodeType == DB::HierarchyNodeType.Layer)
            {
                return lastRevOb;
            }
            else
            {
                lastRevOb = _entity;
            }
        }
        return nodes.Last();
    }

    // when we need the layer, or the element right below the file
    static PROJ.EntityID resolveLayerSelection(PROJ.EntityID entity, PROJ.DBConnection dbc)
    {
        var nodes = dbc.EntityPath(entity);
        var lastRevOb = nodes.Last();
        for (int i = nodes.Count - 1; i >= 0; i--)
        {
            var _entity = nodes[i];
            var nodeType = SceneProps.Instance.GetNodeType(_entity);
            // A Layer is returned itself, while a Model met first yields the entry after it. For
            // example, [Model, Layer, A] gives Layer, and [Model, A] gives A.
            if (nodeType == DB::HierarchyNodeType.Layer)
            {
                return _entity;
            }
            else if (nodeType == DB::HierarchyNodeType.Model)
            {
                return lastRevOb;
            }
            else
            {
                lastRevOb = _entity;
            }
        }
        return nodes.Last();
    }

    // when we need the file element
    static PROJ.EntityID resolveFileSelection(PROJ.EntityID entity, PROJ.DBConnection dbc)
    {
        var nodes = dbc.EntityPath(entity);

        for (int i = nodes.Count - 1; i >= 0; i--)
        {
            var _entity = nodes[i];
            var nodeType = SceneProps.Instance.GetNodeType(_entity);
            // Returns the Model nearest the end of the path, or the last entry when there is none.
            if (nodeType == DB::HierarchyNodeType.Model)
            {
                return _entity;
            }
        }
        return nodes.Last();
    }


    /// <summary>
    /// Takes the given entity states set and picks ancestors instead of descendants. No matter how deep descendants are in the lineage, ancestors will be selected.
    /// </summary>
    /// <param name="states">Entities to re-order</param>
    public static void GroupResolveSelection(PROJ.ArrayStates states,PROJ.DBConnection dbc) {
        dbc.MakeRaiseFirstObject( states);
    }

}
