/*
 * Parses an OBJ text file and its MTL material libraries into the vimexp scene. Parse reads lines
 * in order, feeding v, vn, vt and f data into the current Mesh. The o, g and usemtl lines close
 * that mesh through the local closeCurrentMesh, which stores it with its Mat_Linker under a node
 * opened by StartNode and closed by DoneNode. StoreMesh validates each mesh, passes it to base
 * storage and accumulates ids and counts in the shared NodeData; SplitBigMesh stores oversized
 * meshes early into that same NodeData. ParseMatLib fills m_mats, which the face and material
 * steps look up by name.
 */
using amazon.lib;

using MellaLor.Properties;
using DorviLin;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static ralveto.Utils;
using vim;
using vimexp;

namespace MellaLor
{
    class Scene : vimexp.Scene
    {
        public string file_name { get; private set; }
        /// <summary>
        /// Maps material names to materials for the most recently read library. Each ParseMatLib
        /// call rebuilds it and leaves at least one entry, so index 0 is available as a fallback.
        /// </summary>
        private Dictionary<string, Materilal> m_mats;

        /// <summary>
        /// Gives the storage node a bounding box if it lacks one and shares that same object as
        /// bbox; the scene descriptor is written during construction.
        /// </summary>
        public Scene(string file_name, Project.SceneStorageDesc sc, SceneDesc sd) : base(sc)
        {
            if (sc.node.aabb == null) sc.node.aabb = new vim.BoundingBoxXYZ();

            this.bbox = sc.node.aabb;
            this.entityExport = new ImportOBJ.ImportEntityExport(sc.EntityStorage);
            this.file_name = file_name;
            m_sceneDesc = sd;
            m_saver.WriteSceneObjectInMainThread(sd);
        }

        /// <summary>
        /// Returns Canceled when the progress bar is canceled between lines, Failed with the
        /// exception text for any exception (including a missing file or a bad index), and
        /// Succeeded otherwise. Lines are handled in file order, so vertex data and face indices go
        /// into whichever Mesh is current when they appear.
        /// </summary>
        public ResultInfo Parse(Evvirel.ProgressBar pb, bool isRenderAppearance)
        {
            // closeCurrentMesh and SplitBigMesh replace mesh, ml and objNodeData as meshes are
            // stored, so these always refer to the open mesh, its materials and its node data.
            Mesh mesh = new Mesh(true);
            Mat_Linker ml = new Mat_Linker();
            Materilal current_mat = null;
            string line2;

            using (LogStopwatch.New("Parsing scene"))
            {
                try
                {
                    Log.Write($"render appearance: {isRenderAppearance}");
                    using (StreamReader str = new StreamReader(file_name))
                    {
                        double file_size = str.BaseStream.Length;
                        double read_sum = 0;

                        pb.Value = 0;

                        // A material table is needed before any mtllib line. Unless a file named
                        // "empty" exists in the working directory, this call registers only the
                        // "default" material, which the face and usemtl steps fall back to.
                        ParseMatLib("empty");

                        bool isTriangle = true;

                        // Names the next node when no o or g line supplies a name, and is reset to
                        // "Object" after closeCurrentMesh uses it.
                        string objName = "Object";
                        ElementInfo curElemInfo = null;
                        NodeData objNodeData = null;

                        // Counters for unnamed o and g lines, producing the names obj0, obj1 and
                        // so on, and group0, group1 and so on.
                        int objIndex = 0;
                        int groupIndex = 0;
                        while ((line2 = str.ReadLine()) != null)
                        {
                            if (pb.isCanceled) return new ResultInfo(Result.Canceled);
                            if (line2.Length == 0) continue;

                            // Progress counts characters but not line breaks or continuation
                            // lines, so the ratio only approximates the share of the file read.
                            read_sum += line2.Length;
                            pb.Step((float)(read_sum / file_size), "parse OBJ file");

                            // The split is on single spaces, so repeated spaces produce empty
                            // words; "o  box" therefore counts as an unnamed object.
                            string[] words = line2.Split(' ');
                            // This only records whether the line has a '/'. For face lines, it
                            // makes AddIndexes_t read only the first three corners.
                            isTriangle = line2.Contains("/");

                            string a = words[0];

                            // mtllib is loaded only when isRenderAppearance is true. Otherwise it
                            // falls through the chain, matches no branch and is ignored.
                            if (a != "mtllib" || !isRenderAppearance)
                            {
                                // A new object or group first stores the mesh built so far under
                                // the previous node, then opens a node for the new name.
                                if (a == "o" || a == "g")
                                {
                                    closeCurrentMesh();
                                    // Missing or empty names are numbered per keyword, so the
                                    // second bare "g" becomes "group1".
                                    if (words.Length == 1 || string.IsNullOrEmpty(words[1]))
                                    {
                                        if (words[0] == "o")
                                        {
                                            objName = "obj" + objIndex++;
                                        }
                                        else
                                        {
                                            objName = "group" + groupIndex++;
                                        }
                                    }
                                    else
                                    {
                                        objName = words[1];
                                    }
                                    curElemInfo = new ElementInfo(ElementInfo.Flags.Elems);
                                    base.StartNode(objName, "ObjExport", new int?(0), out curElemInfo.entityId);
                                }
                                else if (a == "v")
                                {
                                    mesh.AddPosition(words);
                                }
                                else if (a == "vn")
                                {
                                    mesh.AddNormal(words);
                                }
                                else if (a == "vt")
                                {
                                    mesh.AddTextureCoordinate(words);
                                }
                                else if (a != "f")
                                {
                                    // usemtl stores the current mesh and adds the named material,
                                    // or the first known one, to the current linker, which is a
                                    // fresh one when a mesh was just stored. Any other unmatched
                                    // keyword is ignored.
                                    if (a == "usemtl")
                                    {
                                        closeCurrentMesh();
                                    }
                                }
                                else
                                {
                                    // The size check runs before every face line, so a mesh is
                                    // split only between faces.
                                    SplitBigMesh(ref mesh, ref ml, curElemInfo, ref objNodeData);
                                    // A face ending in a lone "\" continues on the following
                                    // lines. The marker is dropped, each further line containing
                                    // "\" is appended without its last word, and the first line
                                    // without one is appended whole, so "f 1 2 \" followed by "3
                                    // 4" gives "f 1 2 3 4". isTriangle still comes from the first
                                    // line only.
                                    if (words.Last() == "\\")
                                    {
                                        List<string> list = new List<string>(words);
                                        list.RemoveAt(list.Count - 1);
                                        for (line2 = str.ReadLine(); line2 != null && line2.Contains("\\"); line2 = str.ReadLine())
                                        {
                                            words = line2.Split(' ');
                                            list.AddRange(words);
                                            list.RemoveAt(list.Count - 1);
                                        }
                                        if (line2 != null)
                                        {
                                            words = line2.Split(' ');
                                            list.AddRange(words);
                                        }

                                        words = list.ToArray();
                                    }
                                    mesh.AddIndexes_t(words, isTriangle);
                                }
                            }
                            else
                            {
                                // The library path is the text after "mtllib " taken relative to
                                // the OBJ file's folder, so a name such as "my mats.mtl" stays
                                // whole; loading it replaces m_mats.
                                ParseMatLib(Path.Combine(Path.GetDirectoryName(file_name), line2.Substring(line2.IndexOf("mtllib") + 7)));
                            }

                            // Shared by the o, g and usemtl lines. A mesh that has positions gets
                            // its surface and a node if none is open, is stored, has its node
                            // closed, and then all per-mesh state is reset. Next, words[1] is
                            // looked up as a material name whatever keyword triggered the call;
                            // for "o box", with no material named "box", the first material in
                            // m_mats is added instead.
                            void closeCurrentMesh()
                            {
                                if (mesh.Positions.Count > 0)
                                {
                                    mesh.AddSurface();

                                    if (curElemInfo == null)
                                    {
                                        curElemInfo = new ElementInfo(ElementInfo.Flags.Elems);
                                        base.StartNode(objName, "ObjExport", new int?(0), out curElemInfo.entityId);
                                        objName = "Object";
                                    }

                                    this.StoreMesh(mesh, ml, ref objNodeData);

                                    base.DoneNode(curElemInfo, objNodeData);

                                    objNodeData = null;
                                    ml = new Mat_Linker();
                                    mesh = new Mesh(false);
                                    curElemInfo = null;
                                }

                                if (words.Length > 1 && m_mats.TryGetValue(words[1], out current_mat))
                                {
                                    ml.data.materials.Add(current_mat.Id);
                                    return;
                                }

                                ml.data.materials.Add(m_mats.Values.ElementAt(0).Id);
                            }
                        }

                        // After the last line, the mesh still open goes to StoreMesh, and a node
                        // is opened (if needed) and closed only when that call reports the mesh
                        // stored.
                        if (StoreMesh(mesh, ml, ref objNodeData))
                        {
                            if (curElemInfo == null)
                            {
                                curElemInfo = new ElementInfo(ElementInfo.Flags.Elems);

                                StartNode(objName, "ObjExport", 0, out curElemInfo.entityId);
                            }

                            DoneNode(curElemInfo, objNodeData);
                        }
                    }
                }
                catch (Exception e)
                {
                    return new ResultInfo(Result.Failed, e.ToString());
                }
            }

            return new ResultInfo(Result.Succeeded);
        }

        /// <summary>
        /// Applies when the current mesh has more than 256000 positions (0x3E800). The mesh is
        /// finalized, given the first material if its linker has none, and stored into the same
        /// objNodeData without closing the node. A new mesh then continues with only the last
        /// material of the old linker, so the node's meshCount grows by one for each chunk.
        /// </summary>
        private void SplitBigMesh(ref Mesh mesh, ref Mat_Linker ml, ElementInfo curElemInfo, ref NodeData objNodeData)
        {
            if (mesh != null && mesh.Positions.Count > 0x3E800)
            {
                mesh.AddSurface();
                if (ml.data.materials.Count == 0)
                {
                    ml.data.materials.Add(m_mats.Values.ElementAt(0).Id);
                }
                this.StoreMesh(mesh, ml, ref objNodeData);
                Mat_Linker mat_Linker = new Mat_Linker();
                mat_Linker.data.materials.Add(ml.data.materials.Last<vimexp.Guid>());
                ml = mat_Linker;
                mesh = new Mesh(false);
            }
        }

        /// <summary>
        /// Returns false and stores nothing when Check fails; exceptions thrown by Check reach
        /// Parse's catch. Otherwise the mesh and its linker are added, its data is stored to obtain
        /// mesh and skin ids, and objNodeData (created when null) keeps the ids of the first stored
        /// mesh while meshCount counts all stores. For example, two stores into one node give the
        /// first mesh's ids and a meshCount of 2.
        /// </summary>
        internal bool StoreMesh(Mesh mesh, Mat_Linker ml, ref NodeData objNodeData)
        {
            if (mesh.Check())
            {
                // The bounding-box point uses the node's transform when node data already exists,
                // and no transform otherwise.
                base.AddBBoxPoint(mesh, objNodeData?.transform);

                base.Add(mesh);
                base.Add(ml);

                mesh.CloseMesh(false);

                List<vimexp.Guid> materials = ml.data.materials;
                int meshId, skinId;
                base.StoreMeshData(mesh, materials, out meshId, out skinId);

                if (objNodeData == null)
                {
                    objNodeData = new NodeData();
                }

                if (!objNodeData.meshId.HasValue)
                {
                    objNodeData.meshId = new int?(meshId);
                    objNodeData.skinId = new int?(skinId);
                    objNodeData.meshCount = new int?(0);
                }
                // This is overwritten on each store, so the node keeps the vOffset of the latest
                // stored mesh.
                objNodeData.geometryTransform = GetTransform(mesh.vOffset);

                NodeData nodeData = objNodeData;
                int? count = nodeData.meshCount;
                nodeData.meshCount = ((count != null) ? new int?(count.GetValueOrDefault() + 1) : default(int?));

                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a pure translation, so an offset of (1, 2, 3) moves geometry by 1, 2 and 3 along
        /// x, y and z.
        /// </summary>
        internal static Transform_d GetTransform(vimexp.Vector3d offset)
        {
            return Transform_d.CreateTranslation(offset.x, offset.y, offset.z);
        }

        /// <summary>
        /// Replaces m_mats with a new table read from an MTL file. Each newmtl line starts a
        /// current material, and the d, Tr, Kd, Ks, map_Kd, map_d and map_bump lines that follow
        /// are applied to it; lines before any newmtl, and other keywords, are ignored. After
        /// reading, each table entry gets its Id computed and is added to the scene.
        /// </summary>
        internal void ParseMatLib(string matFile)
        {
            m_mats = new Dictionary<string, Materilal>();
            Materilal current_mat = null;
            try
            {
                string line;
                if (File.Exists(matFile))
                {
                    using (StreamReader str = new StreamReader(matFile))
                    while ((line = str.ReadLine()) != null)
                    {
                        if (line.Length == 0) continue;
                        // The split is on single spaces, so lines with leading spaces or tabs
                        // produce an unmatched first word and are skipped.
                        var words = line.Split(' ');
                        string a = words[0];
                        // The nested checks map keywords as follows: d and Tr call SetTransparency
                        // with true and false, Kd and Ks call SetColor with true and false, and
                        // map_Kd, map_d and map_bump call SetTextureMap with (true,false),
                        // (true,true) and (false,false).
                        if (a != "newmtl")
                        {
                            if (a != "d")
                            {
                                if (a != "Tr")
                                {
                                    if (a != "Kd")
                                    {
                                        if (a != "Ks")
                                        {
                                            if (a != "map_Kd")
                                            {
                                                if (a != "map_d")
                                                {
                                                    if (a == "map_bump")
                                                    {
                                                        if (current_mat != null)
                                                        {
                                                            current_mat.SetTextureMap(words, false, false, this);
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    if (current_mat != null)
                                                    {
                                                        current_mat.SetTextureMap(words, true, true, this);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                if (current_mat != null)
                                                {
                                                    current_mat.SetTextureMap(words, true, false, this);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (current_mat != null)
                                            {
                                                current_mat.SetColor(words, false);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (current_mat != null)
                                        {
                                            current_mat.SetColor(words, true);
                                        }
                                    }
                                }
                                else
                                {
                                    if (current_mat != null)
                                    {
                                        current_mat.SetTransparency(words, false);
                                    }
                                }
                            }
                            else
                            {
                                if (current_mat != null)
                                {
                                    current_mat.SetTransparency(words, true);
                                }
                            }
                        }
                        else
                        {
                            // A repeated name still becomes the current material and receives the
                            // lines that follow, but only the first definition stays in m_mats. A
                            // newmtl without a name throws and ends reading through the catch.
                            current_mat = new Materilal(words);

                            if (!m_mats.ContainsKey(words[1]))
                                m_mats.Add(words[1], current_mat);
                        }

                    } //while

                } // if (File.Exists(matFile))

                if (m_mats.Count == 0) m_mats.Add("default", new Materilal());

                foreach (var m in m_mats)
                {
                    // Ids are computed only after the whole file has been read, so each material
                    // has all its properties applied first.
                    m.Value.CalculateId();

                    base.Add(m.Value);
                }
            }
            catch (Exception e)
            {
                // Parse errors are only logged. Materials read up to the exception are not
                // registered, and an empty m_mats gets a single registered "default" entry.
                Log.Write("Export material library is faild, exception {0}", e.ToString());
                if (m_mats.Count == 0)
                {
                    Materilal def = new Materilal();
                    def.CalculateId();
                    base.Add(def);
                    m_mats.Add("default", def);
                }
            }
        }
    }
}
