/*
 * Builds renderable meshes from 12d XML nodes. One constructor reads a trimesh_3d node's vertices
 * and 1-based faces into a single triangle surface with the given material. The other turns a
 * string_super node into line geometry: each segment accepted by AddLine gets 18 consecutive
 * indexes, and a single-point string becomes a point through AddBigPoint at four times the weight.
 * Coordinates are decimal text, the word null for zero, or hexadecimal text converted by a native
 * routine. Each non-empty surface records its material in _skinMaterials. Once CloseLocal reports
 * geometry, StoreMaterials adds those materials and a linker to the export scene and returns the
 * linker id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using vim;
using vimexp;
using SurfaceDef = vimexp.SurfaceDef;

namespace Import12d
{
    class Mesh : vim.Vimexp2.vMesh
    {
        /// <summary>
        /// Native converter for coordinates written as hexadecimal text; callers pass an ANSI copy
        /// made with Marshal.StringToHGlobalAnsi.
        /// </summary>
        [DllImport("12dXMLTools.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern double HexStringtoDouble(System.IntPtr t);


        /// <summary>
        /// Holds one material per recorded surface, in the same order as data.surfaces;
        /// StoreMaterials empties it.
        /// </summary>
        List<Material> _skinMaterials = new List<Material>();

        public Mesh(System.Xml.XmlNode trimesh_3d, Material mat)
        {
            // The surface is opened before parsing so that its first_face marks where this mesh's
            // triangles begin.
            SurfaceDef surface = InitSurface();

            foreach (XmlNode node in trimesh_3d.ChildNodes)
            {
                if (node.Name == "vertices" ) {
                    ParseVertices(node);
                }
                if (node.Name == "faces" ){
                    ParseFaces(node);
                }
            }

            CloseSurface(surface, mat);
        }

        SurfaceDef InitSurface()
        {
            SurfaceDef surface = null;
            // When every existing surface already has a material, the last surface is reused and
            // switched to triangles; otherwise a new surface starts. For a fresh mesh both counts
            // are 0, so a new surface is created.
            if (_skinMaterials.Count == data.surfaces.Count && data.surfaces.Count > 0)
            {
                surface = data.surfaces.Last();
                surface.topology = vimexp.MeshDesc.TopologyType.Triangles;
            }
            else
            {
                surface = new vimexp.SurfaceDef();
                // first_face counts triangles, so the index count is divided by 3; for example, 12
                // indexes give first_face 4.
                surface.first_face = Indexes.Count / 3;
            }

            return surface;
        }

        void CloseSurface(SurfaceDef surface, Material mat = null)
        {
            // Without a given material a default Material is used.
            Material new_mat = mat==null? new Material(): mat;
            // face_count is the number of triangles added since first_face; for example,
            // first_face 4 and 30 indexes give 10 - 4 = 6.
            surface.face_count = Indexes.Count / 3 - surface.first_face;
            // An empty surface is not recorded, so no material is added for it.
            if (surface.face_count > 0)
            {
                // A surface whose first_face equals the last recorded one is skipped, which keeps
                // a reused surface from being added twice.
                if (data.surfaces.Count == 0 || data.surfaces.Last().first_face != surface.first_face)
                {
                    _skinMaterials.Add(new_mat);
                    data.surfaces.Add(surface);
                }
            }
        }

        public Mesh(System.Xml.XmlNode node, XML12d_ElementType element_type)
        {
            // Only StringSuper produces geometry; any other type leaves the mesh empty, so
            // CloseLocal returns false.
            if (element_type == XML12d_ElementType.StringSuper) {
                ParseString(node);
            }
        }


        void ParseString(System.Xml.XmlNode string_node)
        {
            double weight = GetStringWeight(string_node);
            bool isClosed = IsStringClosed(string_node);
            GetStrinData3d(string_node, weight, isClosed);


        }

        /// <summary>
        /// Uses whichever of data_3d or data_2d comes first. It returns false when neither exists,
        /// which leaves no geometry.
        /// </summary>
        bool GetStrinData3d(System.Xml.XmlNode string_node, double weight, bool isClosed)
        {
            Material mat = new Material(string_node);
            foreach (XmlNode child_node in string_node)
            {
                if (child_node.Name == "data_3d" ){
                    ParseLine(child_node, weight, isClosed, mat);
                    return true;
                }
                if (child_node.Name == "data_2d" )
                {
                    // A 2D string takes a single z for all its points from the string's own z
                    // child.
                    double z = GetString_Z_coordinate(string_node);
                    ParseLine2d(child_node, z, weight, isClosed, mat);
                    return true;

                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first z child that parses, treating text containing x as hexadecimal;
        /// returns 0 when no z parses.
        /// </summary>
        double GetString_Z_coordinate(System.Xml.XmlNode string_node)
        {
            double z_coordinate = 0;
            foreach (XmlNode child_node in string_node)
            {
                if (child_node.Name == "z")
                {
                    if (child_node.InnerText.ToLower().Contains('x'))
                    {
                        return HexStringtoDouble(Marshal.StringToHGlobalAnsi(child_node.InnerText));
                    }
                    if (Double.TryParse(child_node.InnerText, out z_coordinate))
                    {
                        return z_coordinate;
                    }
                }
            }
            return z_coordinate;
        }

        void ParseLine2d(System.Xml.XmlNode data2d_node, double  z, double weight, bool isClosed, Material mat)
        {
            SurfaceDef surface = InitSurface();

            // With two or more points, each consecutive pair becomes a segment. For example,
            // points A, B, C give A–B and B–C, plus A–C when the string is closed.
            if (data2d_node.ChildNodes.Count > 1)
            {
                for (int i = 1; i < data2d_node.ChildNodes.Count; ++i)
                {
                    vimexp.Vector3d start = ParesePoint2d(data2d_node.ChildNodes[i - 1],z);
                    vimexp.Vector3d end = ParesePoint2d(data2d_node.ChildNodes[i],z);

                    if (AddLine(start, end, weight))
                    {
                        // Each accepted segment appends 18 indexes numbered consecutively from the
                        // current index count, for example 0..17 and then 18..35. A segment that
                        // AddLine rejects adds none.
                        for (int j = 0; j < 18; ++j)
                            Indexes.Add((uint)Indexes.Count);
                    }
                }

                if (isClosed)
                {
                    vimexp.Vector3d start = ParesePoint2d(data2d_node.FirstChild,z);
                    vimexp.Vector3d end = ParesePoint2d(data2d_node.LastChild,z);
                    if (AddLine(start, end, weight))
                    {
                        for (int j = 0; j < 18; ++j)
                            Indexes.Add((uint)Indexes.Count);
                    }
                }
            } else
            {
                // A single point has no segment, so it is drawn with AddBigPoint at four times the
                // weight; for example, weight 0.1 gives 0.4.
                vimexp.Vector3d p = ParesePoint2d(data2d_node.FirstChild,z);
                AddBigPoint(p, weight * 4);
            }
            CloseSurface(surface, mat);
        }

        /// <summary>
        /// Same steps as ParseLine2d, but each point carries its own three coordinates.
        /// </summary>
        void ParseLine(System.Xml.XmlNode data3d_node, double weight, bool isClosed, Material mat)
        {
            SurfaceDef surface = InitSurface();

            if (data3d_node.ChildNodes.Count > 1)
            {
                for (int i = 1; i < data3d_node.ChildNodes.Count; ++i)
                {
                    vimexp.Vector3d start = ParesePoint(data3d_node.ChildNodes[i - 1]);
                    vimexp.Vector3d end = ParesePoint(data3d_node.ChildNodes[i]);

                    if (AddLine(start, end, weight))
                    {
                        for (int j = 0; j < 18; ++j)
                            Indexes.Add((uint)Indexes.Count);
                    }
                }

                if (isClosed)
                {
                    vimexp.Vector3d start = ParesePoint(data3d_node.FirstChild);
                    vimexp.Vector3d end = ParesePoint(data3d_node.LastChild);
                    if (AddLine(start, end, weight))
                    {
                        for (int j = 0; j < 18; ++j)
                            Indexes.Add((uint)Indexes.Count);
                    }
                }
            } else
            {
                vimexp.Vector3d p = ParesePoint(data3d_node.FirstChild);
                AddBigPoint(p, weight * 4);
            }
            CloseSurface(surface, mat);
        }

        /// <summary>
        /// Defaults to 0.1 when there is no weight child. A weight child that fails to parse sets
        /// weight to 0, because TryParse writes 0 on failure, and the loop continues.
        /// </summary>
        double GetStringWeight(System.Xml.XmlNode string_node)
        {
            double weight;
            weight = 0.1;
            foreach (XmlNode child_node in string_node)
            {
                if (child_node.Name == "weight"   ){
                    if (Double.TryParse(child_node.InnerText, out weight))
                    {
                        return weight;
                    }
                }
            }
            return weight;
        }

        bool IsStringClosed(System.Xml.XmlNode string_node)
        {
            foreach(XmlNode child_node in string_node)
            {
                if (child_node.Name == "closed")
                {
                    // Only the exact text true counts as closed; True or 1 give false.
                    return child_node.InnerText == "true" ? true : false;
                }
            }

            return false;
        }

        vimexp.Vector3d ParesePoint(System.Xml.XmlNode point_node)
        {
            // Splits on single spaces, so repeated spaces change the entry count and the point
            // falls back to the origin.
            string[] coord = point_node.InnerText.Split(' ');  
            // Only elements named v or p are read; anything else returns a default Vector3d.
            if (point_node.Name == "v" || point_node.Name == "p")
            {
                if (coord.Length == 3)
                {
                    // Hex form is detected from the first coordinate only, and all three
                    // coordinates are then converted natively.
                    if (coord[0].ToLower().Contains('x'))
                    {
                        return new vimexp.Vector3d() { x = HexStringtoDouble(Marshal.StringToHGlobalAnsi(coord[0])), y = HexStringtoDouble(Marshal.StringToHGlobalAnsi(coord[1])), z = HexStringtoDouble(Marshal.StringToHGlobalAnsi(coord[2])) };
                    }
                    else
                    {
                        return new vimexp.Vector3d() { x = coord[0] == "null" ? 0 : Convert.ToDouble(coord[0]), y = coord[1] == "null" ? 0 : Convert.ToDouble(coord[1]), z = coord[2] == "null" ? 0 : Convert.ToDouble(coord[2]) };
                    }
                }
            }
            return new vimexp.Vector3d();
        }

        vimexp.Vector3d ParesePoint2d(System.Xml.XmlNode point_node, double z)
        {
            string[] coord = point_node.InnerText.Split(' ');  
            if (point_node.Name == "v" || point_node.Name == "p")
            {
                // Exactly two coordinates are required; z comes from the caller.
                if (coord.Length == 2)
                {
                    if (coord[0].ToLower().Contains('x'))
                    {
                        return new vimexp.Vector3d() { x = HexStringtoDouble(Marshal.StringToHGlobalAnsi(coord[0])), y = HexStringtoDouble(Marshal.StringToHGlobalAnsi(coord[1])), z = z };
                    }
                    else
                    {
                        return new vimexp.Vector3d() { x = coord[0] == "null" ? 0 : Convert.ToDouble(coord[0]), y = coord[1] == "null" ? 0 : Convert.ToDouble(coord[1]), z = z };
                    }
                }
            }
            return new vimexp.Vector3d();
        }

        void ParseVertices(System.Xml.XmlNode vertNode)
        {
            foreach (XmlNode child_node in vertNode)
            {
                vimexp.Vector3d point = ParesePoint(child_node);
                // Each child adds one vertex, and a child that is not v or p adds one at the
                // origin, so face numbers count every child.
                AddPoint(point.x, point.y, point.z, true);    
            }
        }

        void ParseFaces(System.Xml.XmlNode faceNode)
        {
            foreach (XmlNode child_node in faceNode)
            {
                if (child_node.Name == "f" )
                {
                    string[] face = child_node.InnerText.Split(' ');
                    // Face lines with other than three entries are skipped.
                    if (face.Length == 3)
                    {
                        uint v1 = Convert.ToUInt32(face[0]);
                        uint v2 = Convert.ToUInt32(face[1]);
                        uint v3 = Convert.ToUInt32(face[2]);

                        // Faces are 1-based in the file and stored 0-based; for example, 1 2 3
                        // becomes 0, 1, 2.
                        Indexes.Add(v1 - 1);
                        Indexes.Add(v2 - 1);
                        Indexes.Add(v3 - 1);
                    }
                }
            }
        }

        public bool CloseLocal()
        {
            // Only a mesh with both positions and indexes is finalized; callers skip adding any
            // mesh for which this returns false.
            if (Positions.Count > 0 && Indexes.Count > 0)
            {
                CheckFarMesh(true);
                CalculateGuid(0);
                return true;
            }
            return false;
        }

        public Int32 StoreMaterials()
        {
            vim.Vimexp2.vMaterialLinker links = new vim.Vimexp2.vMaterialLinker();
            // Each material is added to the export scene before the linker that references them.
            foreach (Material m in _skinMaterials)
            {
                Export.GetScene().Add(m);
            }
            links.SetMaterials(_skinMaterials);
            int skin_id = Export.GetScene().Add(links);
            // The list is cleared afterwards, so a second call stores a linker with no materials.
            _skinMaterials.Clear();
            return skin_id;
        }
    }
}
