/*
 * Derives geometry for scene objects and sets the project origin. Object queries resolve an ObjID
 * through GetObjRegularAccess, then read its bounding box, instance matrix or triangle fragments;
 * an object that does not resolve gives false or a zero result. DoOffsetProject consumes
 * nodes_world_transform: it averages the visible entries, prefers the centre of
 * ComputeProjectCenter's box when one comes back, shifts the tree model by that point and clears
 * the map. FirstUpdateProjectOffset and UpdateProjectOffset wrap it for the first open and for
 * later moves.
 */
using aux;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using vim;
using Object = UnityEngine.Object;
using static aux.UnityHelpers;
using NFile = System.IO.File;
using Vector3 = UnityEngine.Vector3;

sealed public partial class SceneBuilder
{
    /// <summary>
    /// Unions the boxes of every object that resolves, then drops the result to its bottom face.
    /// Example: (0,0,0)-(4,10,2) becomes (0,0,0)-(4,0,2), so bottomCenter is (2,0,1) and
    /// rHorisontal is half the XZ diagonal, sqrt(20)/2 ≈ 2.24.
    /// </summary>
    public bool Obj_ComputeFootprintPosAndRadius(List<ObjID> objs, out Vector3 bottomCenter, out float rHorisontal)
    {
        // Stays true until the first box is taken, so that box seeds amin/amax instead of being
        // merged with zero vectors.
        bool bInited = true;

        Vector3 amin = new Vector3();
        Vector3 amax = new Vector3();

        foreach (ObjID objId in objs)
        {
            ObjRegularAccess access;
            Vector3 aminObj, amaxObj;

            if (GetObjRegularAccess(objId, out access) && Obj_GetAABB(access, out aminObj, out amaxObj))
            {
                if (bInited)
                {
                    amin = aminObj;
                    amax = amaxObj;
                    bInited = false;
                }
                else
                {
                    amin = Vector3.Min(amin, aminObj);
                    amax = Vector3.Max(amax, amaxObj);
                }
            }
        }

        // Empty list or nothing resolved: outputs are zeroed and false is returned.
        if (bInited)
        {
            bottomCenter = new Vector3();
            rHorisontal = 0;

            return false;
        }

        // Equal y on both corners puts the centre on the lowest face and keeps height out of the
        // radius.
        amax.y = amin.y;

        bottomCenter = (amin + amax) * 0.5f;
        rHorisontal = (amax - amin).magnitude * 0.5f;

        return true;
    }

    /// <summary>
    /// Instance matrix times the object's own matrix, so the object transform applies first and the
    /// instance placement second.
    /// </summary>
    public Matrix4x4 Obj_GetInstanceMatrix(Obj obj)
    {
        if (obj is ObjRender obj_render && GetObjRegularAccess(obj_render.ObjId, out ObjRegularAccess access))
        {
            ObjectMem obj_mem = access.instanceCadPart.cadPart.getObject(access.indxObj);
            return access.instanceCadPart.matrix * obj_mem.matrix;
        }

        // Unresolved or non-render objects get a default Matrix4x4, which is all zeros, not
        // identity.
        return new Matrix4x4();
    }

    /// <summary>
    /// Merges every triangle-topology fragment of the object into one vertex array and one index
    /// array: a first pass sums counts so both arrays are allocated once, and a second pass loads
    /// and copies each fragment.
    /// </summary>
    public bool Obj_GetMeshTriangles(Obj obj, out Vector3 [] vertices, out int [] indexes)
    {
        vertices = null;
        indexes = null;

        if (obj is ObjRender obj_render && GetObjRegularAccess(obj_render.ObjId, out ObjRegularAccess access))
        {
            int vertexCount = 0;
            int indexCount = 0;

            CadPartRegular cadPart = access.instanceCadPart.cadPart;
            ObjRegularConst objConst = access.Const;

            for (int iF = 0; iF < objConst.fragment_count; iF++)
            {
                FragmentMem fragmentMem = cadPart.fragments[objConst.fragment_index + iF] as FragmentMem;

                if (fragmentMem.def.topology == (int)vim.Fragment3Def.Topology.Triangles)
                {
                    vertexCount += fragmentMem.def.verticesCount;
                    indexCount += fragmentMem.def.indicesCount;
                }
            }

            // No triangle data at all: false, with both outputs null.
            if (vertexCount == 0 || indexCount == 0)
                return false;

            vertices = new Vector3[vertexCount];
            indexes = new int[indexCount];

            int vertex_pos = 0;
            int indexes_pos = 0;

            for (int iF = 0; iF < objConst.fragment_count; iF++)
            {
                FragmentMem fragmentMem = cadPart.fragments[objConst.fragment_index + iF] as FragmentMem;

                if (fragmentMem.def.topology == (int)vim.Fragment3Def.Topology.Triangles)
                {
                    Fragment.Buf fragment_buf = new Fragment.Buf();
                    vim.Fragment3Def fragment_def = fragmentMem.def;
                    fragment_def.exist = 0;
                    // A failed create or load nulls both arrays and stops the loop, so false is
                    // returned; a break from inside try still runs the finally clear.
                    if (!fragment_buf.create(fragment_def))
                    {
                        vertices = null;
                        indexes = null;
                        break;
                    }
        
                    try
                    {
                        if (!fragment_buf.load(cadPart, fragment_def, 0, 0))
                        {
                            vertices = null;
                            indexes = null;
                            break;
                        }

                        // Fragment indices are local, so each is shifted by the vertices already
                        // copied. Example: after a 4-vertex fragment, the next fragment's index 0
                        // becomes 4.
                        int vertex_start = vertex_pos;
                        for (int i = 0; i < fragment_def.verticesCount; i++)
                            vertices[vertex_pos++] = fragment_buf.vertices[i];

                        for (int i = 0; i < fragment_def.indicesCount; i++)
                            indexes[indexes_pos++] = fragment_buf.surface[i] + vertex_start;
                    }
                    catch (Exception e)
                    {
                        // The exception is logged and the loop moves on to the next fragment; the
                        // arrays stay allocated and the method still returns true.
                        amazon.lib.Log.Write(e.ToString());
                    }
                    finally
                    {
                        fragment_buf.clear();
                    }
                }
            }

            return vertices != null;
        }

        return false;
    }

    #region Props3 COMPATIBILITY
    public ralveto.Project Project { get { return project; } }

    #endregion

    #region Compony for particular objects


    #endregion

    /// <summary>
    /// First-open path: compute the offset, set selected heads on the tree model, then bind 3D
    /// after open with that offset.
    /// </summary>
    public void FirstUpdateProjectOffset()
    {
        vim.Transform_d offsetProject = DoOffsetProject(treeModelSceneImpl);

        treeModelSceneImpl.SetSelectedHeads();

        bind3DAfterOpen(offsetProject);
    }

    /// <summary>
    /// Later moves: recompute the offset, rebind with bind3DAfterMoved, bump env.revision_combined
    /// and request a render with false.
    /// </summary>
    public void UpdateProjectOffset()
    {
        vim.Transform_d offsetProject = DoOffsetProject(treeModelSceneImpl);

        bind3DAfterMoved(offsetProject);

        env.revision_combined++;
        renderDisableScreenshotRequest(false);
    }

    /// <summary>
    /// Вычисляет смещение начала проекта по центру видимых сцен
    /// </summary>
    vim.Transform_d DoOffsetProject(TreeModelScene treeModel)
    {
        // With no stored transforms, identity is returned and nothing else is touched.
        if (nodes_world_transform.Count > 0)
        {
            // Sum of offsetViewerCS over visible entries, later divided into a mean. Example:
            // (0,0,0) and (10,0,4) give (5,0,2).
            vim.Vector3d median = new Vector3d();
            int numVisibleScenes = 0;
            foreach (var keyvalue in nodes_world_transform)
            {
                if (keyvalue.Value.invisible == false)
                {
                    numVisibleScenes++;
                    median += keyvalue.Value.offsetViewerCS;
                }
            }

            // All entries invisible: the map is cleared, identity is returned and the tree model
            // is not shifted.
            if (numVisibleScenes == 0)
            {
                amazon.lib.Log.Write("  no visible scenes");
                nodes_world_transform.Clear();
                return vim.Transform_d.CreateIdentity();
            }

            median = median / (double)numVisibleScenes;
            
            // Inside RevisionControl.Try, the centre of the box from ComputeProjectCenter replaces
            // the mean whenever a box is returned; the mean stays when the box is null.
            amazon.lib.RevisionControl.Try(() =>
            {
                Debug.Log($"{numVisibleScenes} visbilble scenes (total: {nodes_world_transform.Count})");

                var (boundingBoxXYZ, errorMessage) = ComputeProjectCenter();
                if (boundingBoxXYZ is not null)
                {
                    median = boundingBoxXYZ.GetCenter();
                    
                    // A box that comes with an error message is still used; the message is queued
                    // for the user as a warning and also logged.
                    if (!string.IsNullOrEmpty(errorMessage)){
                        messagesqueue.MessagesQueue.Instance.AddSimpleMessage(
                            messagesqueue.Severity.Warning,
                            aux.UserText.OpeningScene,
                            errorMessage);

                        amazon.lib.Log.Write(errorMessage);
                    }
                }
                return amazon.lib.ResultInfo.Ok;
            },"ComputeProjectCenter");
            
            // The tree model is shifted by the chosen point, and the same point becomes the
            // returned translation.
            treeModel.OffsetScenes(median);


            vim.Transform_d projectTransformD = vim.Transform_d.CreateTranslation(median.x, median.y, median.z);

            // Cleared so the next call works only from transforms gathered after this one.
            nodes_world_transform.Clear();
            return projectTransformD;
        }

        return vim.Transform_d.CreateIdentity();
    }

    /// <summary>
    /// Bytes to MiB: 2000L * (1 &lt;&lt; 20) gives 2000.0.
    /// </summary>
    static float memMB(long l) => l / 1048576.0f;
}
