/*
 * Turns parsed OBJ and MTL lines into scene objects. Materilal fills material colors, transparency
 * and texture maps. Mesh gathers positions, normals and UVs into static caches shared by every
 * Mesh, then expands face lines into unshared triangle corners, triangulating larger polygons
 * through Poly2Tri. AddSurface and Check split the triangle list into surfaces, and Check must run
 * last to close the open surface. MeshObjectDesc ties a mesh to its material linker and property
 * component under a hash-based Id, and Propetry builds named, parented property components.
 */
using System;
using System.IO;
using System.Globalization;
using System.Collections.Generic;
using amazon.lib;
using vimexp;
using System.Linq;
using ralveto;
using Poly2Tri;
using Matrix3x3d = ralveto.Matrix3x3d;

namespace MellaLor
{
    public class TextureDesc : vim.Vimexp2.SceneTexture
    {
        /// <summary>
        /// The Id is a hash of the full path, so the same path gives the same Id within one run;
        /// when the file is missing no Id is set and SetTextureMap skips the map.
        /// </summary>
        public TextureDesc(string _path)
        {
            path = _path;
            if (File.Exists(path))
                Id = vimexp.Utils.IntToGUID(path.GetHashCode());
        }
    }

    public class Mat_Linker : vim.Vimexp2.vMaterialLinker { };

    class Materilal : vim.Vimexp2.SceneMaterial
    {
        /// <summary>
        /// Parse targets reused by every setter; a failed TryParse leaves 0 in them.
        /// </summary>
        float f;
        float _x;
        float _y;
        float _z;

        public Materilal(string[] words)
        {
            // words[1] is the name after the keyword; a shorter array throws here, since this
            // constructor catches nothing.
            data.name = words[1];
        }

        public Materilal() 
        {
            // The fallback material is plain white.
            data.diffuse_color = new vim.Vector3() { x = 1f, y = 1f, z = 1f };
            data.name = "default";
        }

        /// <summary>
        /// With isInverse true the number is taken as a transparency as it stands; with false it is
        /// taken as an opacity, so 0.25 becomes 0.75.
        /// </summary>
        public void SetTransparency(string[] words, bool isInverse)
        {
            try
            {
                // Currency style also accepts group separators and signs; an unparsable value
                // leaves f at 0, which without isInverse gives 1 and is then cleared to 0.
                float.TryParse(words[1], System.Globalization.NumberStyles.Currency, System.Globalization.CultureInfo.InvariantCulture, out f);
                this.data.transparency = isInverse ? f : 1 - f;
                // A fully transparent result is stored as 0, so a material is never written as
                // fully invisible.
                if (this.data.transparency == 1.0f)
                    this.data.transparency = 0;
            }
            catch (Exception e)
            {
                Log.WriteOnce("Exception at SetTransparency : (" + e.Message + ")");
            }
        }

        /// <summary>
        /// Reads three components from words[1..3] into the diffuse or the specular color; a
        /// missing component throws before the color is set, so it stays unchanged and the error is
        /// logged once.
        /// </summary>
        public void SetColor(string[] words, bool isDiffuse)
        {
            try
            {
                float.TryParse(words[1], System.Globalization.NumberStyles.Currency, System.Globalization.CultureInfo.InvariantCulture, out _x);
                float.TryParse(words[2], System.Globalization.NumberStyles.Currency, System.Globalization.CultureInfo.InvariantCulture, out _y);
                float.TryParse(words[3], System.Globalization.NumberStyles.Currency, System.Globalization.CultureInfo.InvariantCulture, out _z);

                if (isDiffuse)
                    this.data.diffuse_color = new vim.Vector3() { x = _x, y = _y, z = _z };
                else
                    this.data.specular_color = new vim.Vector3() { x = _x, y = _y, z = _z };
            }
            catch (Exception e)
            {
                Log.WriteOnce("Exception at SetColor : (" + e.Message + ")");
            }
        }

        public void SetTextureMap(string [] words, bool isDiffuseMap, bool isAlpha, Scene scene)
        {
            try
            {
                string texturePath = "";
                // Words after the keyword are joined with single spaces, so a file name that the
                // line split broke at spaces is rebuilt; runs of spaces collapse to one.
                for (int i = 1; i < words.Length; i++) 
                {
                    texturePath += words[i];
                    if (i < words.Length - 1 ) texturePath += " ";
                }
                // The texture path is resolved relative to the folder of the scene file.
                TextureDesc texture = new TextureDesc(Path.Combine(Path.GetDirectoryName(scene.file_name), texturePath));
                // An empty Id means the file was not found; then no map and no scale are set.
                if (texture.Id != System.Guid.Empty)
                {
                    if (isDiffuseMap)
                    {
                        // Setting a diffuse map also resets the diffuse color to white.
                        data.diffuse_color = new vim.Vector3() { x = 1f, y = 1f, z = 1f };
                        data.diffuse_map_id = texture.Id;
                    }
                    else
                    {
                        data.bump_map_id = texture.Id;
                    }
                    data.scale = new vim.Vector2() { x = 1f, y = 1f };
                    scene.Add(texture);
                }
                // Alpha handling applies even when the texture file was not found.
                if (isAlpha)
                {
                    data.alpha_test = true;
                    data.transparency = 0;
                }
            }
            catch (Exception e)
            {
                Log.WriteOnce("Exception at SetTextureMap : (" + e.Message + ")");
            }
        }
    }
    public class Mesh : vim.Vimexp2.vMesh 
    {
        /// <summary>
        /// Set only by Check: true when the mesh received at least one position.
        /// </summary>
        public bool isCorrect { get; private set; }

        /// <summary>
        /// Static, so vertices read before a group or object change still resolve from later face
        /// lines, because OBJ indices run over the whole file; only a Mesh built with
        /// clearedPosition true starts new lists.
        /// </summary>
        static List<vimexp.Vector3d> cache_Positions = new List<vimexp.Vector3d>();
        static List<vimexp.Vector3d> cache_Normals   = new List<vimexp.Vector3d>();
        static List<vim.Vector2>  cache_UVS       = new List<vim.Vector2>();
        double _x;
        double _y;
        double _z;
        /// <summary>
        /// Parse targets reused by the Add methods and the face parsers.
        /// </summary>
        int index;
        /// <summary>
        /// The surface still open; its face_count is filled in when AddSurface or Check closes it.
        /// </summary>
        vimexp.SurfaceDef current_surface;

        public Mesh(bool clearedPosition)
        {
            if (clearedPosition)
            {
                cache_Positions = new List<vimexp.Vector3d>();
                cache_Normals = new List<vimexp.Vector3d>();
                cache_UVS = new List<vim.Vector2>();
            }
        }

        /// <summary>
        /// words[1..3] give x, y and z; an unparsable value becomes 0, and a short line is logged
        /// and adds nothing.
        /// </summary>
        public void AddPosition(string [] words)
        {
            try
            {
                double.TryParse(words[1], NumberStyles.Any, CultureInfo.InvariantCulture, out _x);
                double.TryParse(words[2], NumberStyles.Any, CultureInfo.InvariantCulture, out _y);
                double.TryParse(words[3], NumberStyles.Any, CultureInfo.InvariantCulture, out _z);
                cache_Positions.Add(new vimexp.Vector3d() { x = _x, y = _y, z = _z });
            }
            catch (Exception e)
            {
                Log.WriteOnce("During AddPosition exception occurred: {0}", e.ToString());
            }
        }
        public void AddNormal(string[] words)
        {
            try
            {
                double.TryParse(words[1], System.Globalization.NumberStyles.Currency, System.Globalization.CultureInfo.InvariantCulture, out _x);
                double.TryParse(words[2], System.Globalization.NumberStyles.Currency, System.Globalization.CultureInfo.InvariantCulture, out _y);
                double.TryParse(words[3], System.Globalization.NumberStyles.Currency, System.Globalization.CultureInfo.InvariantCulture, out _z);
                // Normals are stored with their axes swapped: a file normal (0, 1, 0) is kept as
                // (0, 0, -1).
                cache_Normals.Add(new vimexp.Vector3d() { x =(double) _x, y = _z, z =(double) -_y});
            }
            catch (Exception e)
            {
                Log.WriteOnce("During AddNormal exception occurred: {0}", e.ToString());
            }
        }
        /// <summary>
        /// Only u and v are read; an unparsable value becomes 0.
        /// </summary>
        public void AddTextureCoordinate(string[] words)
        {
            try
            {
                double.TryParse(words[1], System.Globalization.NumberStyles.Currency, System.Globalization.CultureInfo.InvariantCulture, out _x);
                double.TryParse(words[2], System.Globalization.NumberStyles.Currency, System.Globalization.CultureInfo.InvariantCulture, out _y);
                cache_UVS.Add(new vim.Vector2() { x =(float) _x, y = (float)_y });                
            }
            catch (Exception e)
            {
                Log.WriteOnce("During AddTextureCoordinate exception occurred: {0}", e.ToString());
            }
        }
        // OBJ indices count from 1, and a negative one counts back from the end of what has been read.
        static int ToListIndex(int index, int count) { return index < 0 ? count + index : index - 1; }
        // Takes back what a face line that failed part way had already added.
        void TrimTo(int posCount, int uvCount, int indCount)
        {
            Positions.RemoveRange(posCount, Positions.Count - posCount);
            UV0.RemoveRange(uvCount, UV0.Count - uvCount);
            Indexes.RemoveRange(indCount, Indexes.Count - indCount);
        }
        /// <summary>
        /// Expands one face line into unshared triangle corners. Each corner copies its cached
        /// position into Positions and appends its UV pair when one is used. It also gets an index
        /// equal to its own slot, so Indexes run 0, 1, 2 and on. The start counts let TrimTo roll
        /// back a line that throws part way, such as one with an index outside the caches.
        /// </summary>
        public void AddIndexes_t(string [] words, bool hasDelimiter)
        {
            int posStart = Positions.Count, uvStart = UV0.Count, indStart = Indexes.Count;
            try
            {
                string[] splits;
                // The keyword word, when present, is not a vertex; "f 1 2 3 4" gives a count of 4
                // and goes to triangulation.
                var word_count = words[0].ToLower() == "f" ? (words.Length - 1) : (words.Length);
                if (word_count > 3)
                {
                    // Keys are position-cache indices; a vertex repeated in one face makes Add
                    // throw, and the line is dropped.
                    Dictionary<int, vim.Vector3d> eles = new Dictionary<int, vim.Vector3d>();
                    Dictionary<int, int> eles_uv = new Dictionary<int, int>();
                    for (int i = 0; i < words.Length; i++)
                    {
                        splits = words[i].Split('/');
                        // Non-numeric words, such as the keyword, are skipped.
                        if (int.TryParse(splits[0], out index))
                        {
                            index = ToListIndex(index, cache_Positions.Count);
                            var pos = cache_Positions[index];
                            eles.Add(index, new vim.Vector3d() { x = (double)pos.x, y = (double)pos.y, z = (double)pos.z });
                            int uvIndex;
                            if (splits.Length > 1 && int.TryParse(splits[1], out uvIndex))
                                eles_uv[index] = ToListIndex(uvIndex, cache_UVS.Count);
                        }
                    }
                    if (eles.Count > 0)
                    {
                        // Triangulate returns position-cache indices, three per triangle; fewer
                        // than three means nothing usable came back.
                        List<int> polygon = Triangulate(eles);
                        eles.Clear();
                        if (polygon.Count > 2)
                        {
                            foreach (int i in polygon)
                            {
                                base.AddPoint(cache_Positions[i], true);

                                // When the file has no UV list, no UV pairs are written for the
                                // face.
                                if (cache_UVS.Count > 0)
                                {
                                    // A corner without its own UV falls back to the UV at the same
                                    // index as its position.
                                    int uv = eles_uv.ContainsKey(i) ? eles_uv[i] : i;
                                    UV0.Add(cache_UVS[uv].x);
                                    UV0.Add(cache_UVS[uv].y);
                                }
                                Indexes.Add((uint)Indexes.Count);
                            }
                        }
                    }
                }
                else
                {
                    // Triangles keep their file order. One part per word is a position only. Two
                    // parts are a position and a UV, with the UV kept only when the file has no
                    // normals. Three parts are a position, an optional UV and a normal.
                    for (int i = 0; i < words.Length; i++)
                    {
                        splits = words[i].Split('/');
                        if (splits.Length == 1)
                        {
                            if (int.TryParse(splits[0], out index))
                            {
                                index = ToListIndex(index, cache_Positions.Count);
                                base.AddPoint(cache_Positions[index], true);
                                Indexes.Add((uint)Indexes.Count);
                            }
                        }
                        else if (splits.Length == 2)
                        {
                            int.TryParse(splits[0], out index);
                            index = ToListIndex(index, cache_Positions.Count);
                            base.AddPoint(cache_Positions[index], true);
                            int.TryParse(splits[1], out index);
                            index = ToListIndex(index, cache_UVS.Count);
                            if (cache_Normals.Count <= 0)
                            {
                                UV0.Add(cache_UVS[index].x);
                                UV0.Add(cache_UVS[index].y);
                            }
                            Indexes.Add((uint)Indexes.Count);
                        }
                        else if (splits.Length == 3)
                        {
                            // Empty parts, as in "3//5", are skipped.
                            if (!string.IsNullOrEmpty(splits[0]))
                            {
                                int.TryParse(splits[0], out index);
                                index = ToListIndex(index, cache_Positions.Count);
                                base.AddPoint(cache_Positions[index], true);
                            }
                            if (!string.IsNullOrEmpty(splits[1]))
                            {
                                int.TryParse(splits[1], out index);
                                index = ToListIndex(index, cache_UVS.Count);
                                UV0.Add(cache_UVS[index].x);
                                UV0.Add(cache_UVS[index].y);
                            }
                            if (!string.IsNullOrEmpty(splits[2]))
                            {
                                int.TryParse(splits[2], out index);
                                --index;
                            }
                            Indexes.Add((uint)Indexes.Count);
                        }
                    }
                }
               
               
            }
            catch (Exception e)
            {
                TrimTo(posStart, uvStart, indStart);
                Log.WriteOnce("parse index in mesh is faild, exception {0}", e.ToString());
            }
        }
        /// <summary>
        /// Works like the triangle branch of AddIndexes_t, but a four-corner face is split into two
        /// triangles instead of triangulated. Faces with other counts keep one index per corner. In
        /// the two- and three-part forms the indices are only decremented, so they are read as
        /// 1-based positions.
        /// </summary>
        public void AddIndexes(string[] words, bool hasDelimiter)
        {
            int posStart = Positions.Count, uvStart = UV0.Count, indStart = Indexes.Count;
            try
            {
                string[] splits;
                var indCout = 0;
                for (int i = 0; i < words.Length; i++)
                {
                    splits = words[i].Split('/');
                    if (splits.Length == 1)
                    {
                        if (int.TryParse(splits[0], out index))
                        {
                            index = ToListIndex(index, cache_Positions.Count);
                            base.AddPoint(cache_Positions[index], true);
                            indCout++;
                            Indexes.Add((uint)Indexes.Count);
                        }
                    }
                    else if (splits.Length == 2)
                    {
                        int.TryParse(splits[0], out index);
                        --index;
                        base.AddPoint(cache_Positions[index], true);
                        int.TryParse(splits[1], out index);
                        --index;
                        if (cache_Normals.Count <= 0)
                        {
                            UV0.Add(cache_UVS[index].x);
                            UV0.Add(cache_UVS[index].y);
                        }
                        indCout++;
                        Indexes.Add((uint)Indexes.Count);
                    }
                    else if (splits.Length == 3)
                    {
                        if (!string.IsNullOrEmpty(splits[0]))
                        {
                            int.TryParse(splits[0], out index);
                            --index;
                            base.AddPoint(cache_Positions[index], true);
                        }
                        if (!string.IsNullOrEmpty(splits[1]))
                        {
                            int.TryParse(splits[1], out index);
                            --index;
                            UV0.Add(cache_UVS[index].x);
                            UV0.Add(cache_UVS[index].y);
                        }
                        if (!string.IsNullOrEmpty(splits[2]))
                        {
                            int.TryParse(splits[2], out index);
                            --index;
                        }
                        indCout++;
                        Indexes.Add((uint)Indexes.Count);
                    }
                }
                // For corners p0..p3 the first triangle is p0 p1 p2. Copies of p0 and then p2 are
                // appended after p3 to make p3 p0 p2: once p0 is added, Positions.Count has grown
                // by one, so Count - 3 points at p2.
                if (indCout == 4) // add second triangle
                {
                    vimexp.Vector3d pos = Positions[Positions.Count - 4];
                    base.AddPoint(pos, true);
                    pos = Positions[Positions.Count - 3];
                    base.AddPoint(pos, true);
                    Indexes.Add((uint)Indexes.Count);
                    Indexes.Add((uint)Indexes.Count);
                    if(UV0.Count>0)
                    {
                        // The same trace on UV0 pairs: eight values back is the UV of p0, and
                        // after that pair is appended, six back is the UV of p2.
                        _x = UV0[UV0.Count - 4 * 2]; _y = UV0[UV0.Count - 4 * 2 + 1];
                        UV0.Add(_x); UV0.Add(_y);
                        _x = UV0[UV0.Count - 3 * 2]; _y = UV0[UV0.Count - 3 * 2 + 1];
                        UV0.Add(_x); UV0.Add(_y);
                    }
                }
            }
            catch (Exception e)
            {
                TrimTo(posStart, uvStart, indStart);
                Log.WriteOnce("parse index in mesh is faild, exception {0}", e.ToString());
            }
        }

        /// <summary>
        /// Face numbers are Positions.Count / 3 because every triangle owns three unshared
        /// positions. The first call only opens a surface at face 0. Each later call closes the
        /// open surface at the current face count, adds it to data.surfaces and opens the next one
        /// there. With 30 positions at the second call and first_face 0, the closed surface holds
        /// 10 faces and the next one starts at face 10.
        /// </summary>
        public void AddSurface()
        {
            if (current_surface == null)
            {
                current_surface = new vimexp.SurfaceDef();
                current_surface.first_face = 0;
                current_surface.face_count = Positions.Count / 3;
            }
            else
            {
                current_surface.face_count = (Positions.Count / 3) - current_surface.first_face;
                data.surfaces.Add(current_surface);
                current_surface = new vimexp.SurfaceDef();
                current_surface.first_face = Positions.Count / 3;
            }
        }


        /// <summary>
        /// Flattens a 3D polygon into its plane, triangulates it with Poly2Tri and maps each
        /// triangle corner back to the nearest input vertex. It returns position-cache keys, three
        /// per triangle. On an exception it returns whatever it has collected so far.
        /// </summary>
        private List<int> Triangulate(Dictionary<int, vim.Vector3d> outerPolygon) 
        {
            List<int> resultData = new List<int>();
            try
            {
                #region find 2d coordinates from 3d
                var v01 = outerPolygon.ElementAt(1).Value - outerPolygon.ElementAt(0).Value;
                int outerPointIndex = 0;
                double distance = 0;
                // The vertex farthest from the line through vertices 0 and 1, measured by squared
                // cross-product length, gives the widest triangle and so the steadiest plane
                // normal; if every vertex lies on that line, outerPointIndex stays 0.
                for (int j = 2; j < outerPolygon.Count; j++)
                {
                    double j_distance = v01.Cross(outerPolygon.ElementAt(j).Value - outerPolygon.ElementAt(0).Value).LenghtSq();
                    if (distance < j_distance)
                    {
                        distance = j_distance;
                        outerPointIndex = j;
                    }
                }

                var vec2 = outerPolygon.ElementAt(outerPointIndex).Value - outerPolygon.ElementAt(0).Value;

                var cross = v01.Cross(vec2);
                cross = cross.Normalise();
                v01 = v01.Normalise();

                // cross, v01 and v03 form an orthonormal basis: the face normal and two in-plane
                // axes, stored as the matrix rows.
                var v03 = cross.Cross(v01);
                v03 = v03.Normalise();

                var convert3dMatrix = new Matrix3x3d();
                convert3dMatrix._11 = cross.x; convert3dMatrix._12 = cross.y; convert3dMatrix._13 = cross.z;
                convert3dMatrix._21 = v01.x; convert3dMatrix._22 = v01.y; convert3dMatrix._23 = v01.z;
                convert3dMatrix._31 = v03.x; convert3dMatrix._32 = v03.y; convert3dMatrix._33 = v03.z;

                var revers_Mtr = convert3dMatrix.Inverse();

                var points_2d = new List<PolygonPoint>();

                double init2d_X = 0;

                // from 3d to 2d coordinates
                for (int t = 0; t < outerPolygon.Count; t++)
                {
                    // The code takes x as the out-of-plane coordinate, which is about the same for
                    // every vertex of a planar face; only (z, y) feed the 2D polygon, and the last
                    // x is kept for the way back.
                    vim.Vector3d vv = revers_Mtr.transformVector(outerPolygon.ElementAt(t).Value);
                    init2d_X = vv.x;
                    points_2d.Add(new PolygonPoint(vv.z, vv.y));
                }
                #endregion

                // Collinear runs are thinned before triangulation.
                points_2d = RemoveConstrainedPoints(points_2d);

                var poly = new Polygon(points_2d);
                // A failure inside Poly2Tri is only logged; whatever triangles poly then holds are
                // still read.
                try { P2T.Triangulate(poly); }
                catch (Exception e) { Log.WriteOnce("Exception occurred during Poly2Tri.P2T.Triangulate: {0}", e.ToString()); }

                foreach (DelaunayTriangle t in poly.Triangles)
                {
                    foreach (TriangulationPoint b in t.Points)
                    {
                        int index = 0;
                        double distance_sq = double.MaxValue;
                        // Each 2D corner is lifted back with the kept x and matched to the closest
                        // original vertex by squared distance, which recovers its cache index even
                        // when lifted points do not land exactly on a vertex.
                        var point3d = convert3dMatrix.transformVector(new vim.Vector3d(init2d_X, b.Y, b.X));
                        foreach (var poinv3d in outerPolygon)
                        {
                            var sq = (poinv3d.Value - point3d).LenghtSq();
                            if (sq < distance_sq)
                            {
                                distance_sq = sq;
                                index = poinv3d.Key;
                            }
                        }                        
                        resultData.Add(index);
                    }
                }             
                
            }
            catch (Exception e) { Log.WriteOnce("Exception occurred during Triangulate: {0}", e.ToString()); }
            
            // Reversing the whole list flips the winding of every triangle.
            resultData.Reverse();
            return resultData;
        }

        /// <summary>
        /// Drops the middle of any three consecutive points that share X or Y within 0.0001, then
        /// rescans from the start; (0,0), (1,0), (2,0) loses (1,0). Polygons of three points or
        /// fewer are returned unchanged, so the result never drops below three, and the check does
        /// not wrap from the last point to the first.
        /// </summary>
        private List<PolygonPoint> RemoveConstrainedPoints(List<PolygonPoint> polygon)
        {
            var t = 0.0001;
            if (polygon.Count > 3)
            {
                for (int i = 0; i < polygon.Count - 2; i++)
                {
                    PolygonPoint p1 = polygon[i];
                    PolygonPoint p2 = polygon[i + 1];
                    PolygonPoint p3 = polygon[i + 2];
                    if ((Math.Abs(p2.X - p1.X) < t && Math.Abs(p2.X - p3.X) < t)
                        || (Math.Abs(p2.Y - p1.Y) < t && Math.Abs(p2.Y - p3.Y) < t))
                    {
                        polygon.RemoveAt(i + 1);
                        return RemoveConstrainedPoints(polygon);
                    }
                }
            }
            return polygon;
        }
        /// <summary>
        /// Must be the last call on a mesh. It closes the open surface, or makes one that spans all
        /// triangles when AddSurface was never called, then runs the base checks and the Id. Point
        /// meshes get no surface here. A mesh with no positions returns false and is left
        /// untouched.
        /// </summary>
        public bool Check()
        {
            isCorrect = false;
            if (Positions.Count > 0)
            {
                isCorrect = true;

                if (data.topology != MeshDesc.TopologyType.Points)
                {
                    if (current_surface != null)
                    {
                        current_surface.face_count = (Positions.Count / 3) - current_surface.first_face;
                    }
                    else
                    {
                        current_surface = new vimexp.SurfaceDef();
                        current_surface.first_face = 0;
                        current_surface.face_count = Positions.Count / 3;
                    }
                    data.surfaces.Add(current_surface);
                }

                CheckFarMesh();
                CalculateGuid(0);
            }
            return isCorrect;

        }
    }
    public class MeshObjectDesc : vim.Vimexp2.vMeshObjDesc
    {
        /// <summary>
        /// Empty material linker or property ids are left out of components.
        /// </summary>
        public MeshObjectDesc(vimexp.Guid _meshId, vimexp.Guid matLinkerId, vimexp.Guid propId)
        {
            data.mesh_id = _meshId;
            if (matLinkerId != vimexp.Guid.Empty)
                data.components.Add(matLinkerId);

            if (propId != vimexp.Guid.Empty)
                data.components.Add(propId);

            CalculateId();
        }

        private void CalculateId()
        {
            // The Id hashes the component ids followed by the mesh id as one string, so the same
            // mesh and components give the same Id within one run. A negative int hash
            // sign-extends when cast, so -1 becomes 0xFFFFFFFFFFFFFFFF, and the second half is
            // always 0.
            var sb = new System.Text.StringBuilder();
            foreach (vimexp.Guid t in data.components)
            {
                sb.Append(t.ToString());
            }
            sb.Append(data.mesh_id.ToString());
            int m = sb.ToString().GetHashCode();
            Id = new vimexp.Guid((ulong)m, (ulong)0);
        }
    }
    class Propetry : vim.Vimexp2.vProp_Component
    {
        /// <summary>
        /// The parent link is set before any property is added, and an empty catName leaves out the
        /// category entry; CalculateGuid runs once all properties are in.
        /// </summary>
        public Propetry(string name, Scene scene, string catName = "ObJ export", Propetry _parent = null)
        {
            SetParent(_parent);
            if (!String.IsNullOrEmpty(catName))
                AddProperty("Category name", catName, null, scene);

            AddProperty("Name", name, null, scene);
            CalculateGuid();
        }

        /// <summary>
        /// Setting the same parent again does nothing, which keeps a child from being listed twice
        /// in that parent's Childs.
        /// </summary>
        public void SetParent(Propetry parent)
        {
            if (Parent == parent)
                return;

            Parent = parent; //current component as childe

            if (parent != null)
            {
                if (parent.Childs == null)
                    parent.Childs = new List<vim.Vimexp2.vProp_Component>();

                parent.Childs.Add(this);
            }
        }

        /// <summary>
        /// Names the component after the document file without its extension, so C:\a\house.obj
        /// gives house, and records the full path under the Project Information group; an exception
        /// from that last property is swallowed.
        /// </summary>
        internal Propetry(Scene scene, string docPathName, string pointCloudSource = null)
        {
            string prefix = Path.GetFileNameWithoutExtension(docPathName);
            AddProperty("Name", prefix, null, scene);
            AddProperty("Document", prefix, null, scene);
            if (!String.IsNullOrEmpty(pointCloudSource))
                AddProperty("PointCloudSource", pointCloudSource, null, scene);

            string group_name = "Project Information";
            try
            {
                AddProperty("Project source path", docPathName, group_name, scene);
            }
            catch (Exception) { }           

            CalculateGuid();
        }

        private void AddProperty(string s_name, string s_value, string s_group, Scene scene)
        {
        }
    }
}
