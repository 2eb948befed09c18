/*
 * Converts one Rhino geometry object into an exportable mesh. Breps are meshed with fast render
 * settings, extrusions use their render mesh, and plain meshes are copied as they are. Create
 * appends vertex positions, triangle indexes and optional UVs to the inherited buffers. If any
 * vertices were produced, it records a single surface covering every face and computes the mesh
 * Id. The two static counters tally the meshes built across all instances.
 */
using System;

using Rhino.Geometry;
using vim;
using vimexp;
using vim.Vimexp2;
using SurfaceDef = vimexp.SurfaceDef;

using amazon.lib;
using DorviLin;

namespace Evvirel
{
    class MeshComponent : vMesh
    {
        /// <summary>
        /// Counts every non-null geometry passed to Create, whether or not it yields vertices.
        /// Brep_meshes counts only the Breps among them.
        /// </summary>
        public static int all_meshes;
        public static int Brep_meshes;

        public MeshComponent() : base() { }
        /// <summary>
        /// Returns true only when vertices were added. Null input, unsupported geometry types,
        /// empty meshes and exceptions all return false.
        /// </summary>
        public bool Create(Rhino.Geometry.GeometryBase gb)
        {
            try
            {
                if (gb != null)
                {
                    all_meshes++;
                    var positions = MutablePositions();
                    // This offset stays 0, so extrusions and plain meshes index their vertices as
                    // if they were the first in positions.
                    uint poffset = 0;
                    ComponentIndex ci = gb.ComponentIndex();


                    if (gb is Brep)
                    {
                        Brep_meshes++;
                        var brep = (Rhino.Geometry.Brep)gb;
                        // Meshing a Brep can yield several meshes, one per face. Each one is
                        // appended to the shared buffers.
                        var meshes = Rhino.Geometry.Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh);
                        if (meshes != null)
                        {
                            foreach (var rmesh in meshes)
                            {
                                // Indexes are added before the vertices, so the offset equals the
                                // vertex count before this mesh. With a first mesh of 4 vertices,
                                // the second mesh's indexes start at 4.
                                AddIndexesAndUVs(rmesh, (uint)positions.Count);
                                AddVercies(positions, rmesh);
                            }
                        }
                    }
                    else if (gb is Extrusion)
                    {
                        var sp = (Extrusion)gb;
                        Rhino.Geometry.Mesh m_mesh = sp.GetMesh(Rhino.Geometry.MeshType.Render);
                        if (m_mesh != null)
                        {
                            AddVercies(positions, m_mesh);
                            AddIndexesAndUVs(m_mesh, poffset);
                        }
                    }
                    else if (gb is Mesh)
                    {
                        var rmesh = gb as Mesh;
                        AddVercies(positions, rmesh);
                        AddIndexesAndUVs(rmesh, poffset);
                    }

                    // One surface spans all faces, with face_count equal to the index count
                    // divided by 3. Two quads give 12 indexes and therefore 4 faces.
                    if (positions.Count > 0)
                    {
                        SurfaceDef surface = new SurfaceDef();
                        surface.first_face = 0;
                        surface.face_count = (int)Indexes.Count / 3;
                        data.surfaces.Add(surface);

                        CalculateGuid();
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception is logged, and Create then returns false.
                Log.Write(string.Format("Exception occurred during Create MeshComponentt: {0}", e.ToString()));
            }
            return false;
        }

        /// <summary>
        /// Appends each vertex in single precision, in the mesh's own vertex order, which the
        /// indexes rely on.
        /// </summary>
        private void AddVercies(System.Collections.Generic.List<vimexp.Vector3d> positions, Rhino.Geometry.Mesh rmesh)
        {
            Rhino.Geometry.Point3f[] vertexArray = rmesh.Vertices.ToPoint3fArray();

            vimexp.Vector3d cur_point = new vimexp.Vector3d();
            foreach (var vP in vertexArray)
            {
                cur_point.set(vP.X, vP.Y, vP.Z);
                positions.Add(cur_point);
            }
        }

        /// <summary>
        /// Writes three indexes per triangle and splits each quad into the triangles A,B,C and
        /// A,C,D. A quad 0,1,2,3 at offset 4 becomes 4,5,6,4,6,7. UVs are read from the mesh's own
        /// vertex numbers, without the offset, and are written only when the mesh has texture
        /// coordinates. In that case UV0 gets six floats per triangle, matching the index order.
        /// </summary>
        private void AddIndexesAndUVs(Rhino.Geometry.Mesh rmesh, uint offset)
        {
            foreach (Rhino.Geometry.MeshFace face in rmesh.Faces)
            {
                if(face.IsTriangle)
                {
                    Indexes.Add((uint)face.A + offset);
                    Indexes.Add((uint)face.B + offset);
                    Indexes.Add((uint)face.C + offset);
                    if(rmesh.TextureCoordinates.Count > 0)
                    {
                        UV0.Add(rmesh.TextureCoordinates[face.A].X);
                        UV0.Add(rmesh.TextureCoordinates[face.A].Y);
                        UV0.Add(rmesh.TextureCoordinates[face.B].X);
                        UV0.Add(rmesh.TextureCoordinates[face.B].Y);
                        UV0.Add(rmesh.TextureCoordinates[face.C].X);
                        UV0.Add(rmesh.TextureCoordinates[face.C].Y);
                    }
                }
                else
                {
                    Indexes.Add((uint)face.A + offset);
                    Indexes.Add((uint)face.B + offset);
                    Indexes.Add((uint)face.C + offset);

                    Indexes.Add((uint)face.A + offset);
                    Indexes.Add((uint)face.C + offset);
                    Indexes.Add((uint)face.D + offset);

                    if (rmesh.TextureCoordinates.Count > 0)
                    {
                        UV0.Add(rmesh.TextureCoordinates[face.A].X);
                        UV0.Add(rmesh.TextureCoordinates[face.A].Y);
                        UV0.Add(rmesh.TextureCoordinates[face.B].X);
                        UV0.Add(rmesh.TextureCoordinates[face.B].Y);
                        UV0.Add(rmesh.TextureCoordinates[face.C].X);
                        UV0.Add(rmesh.TextureCoordinates[face.C].Y);

                        UV0.Add(rmesh.TextureCoordinates[face.A].X);
                        UV0.Add(rmesh.TextureCoordinates[face.A].Y);
                        UV0.Add(rmesh.TextureCoordinates[face.C].X);
                        UV0.Add(rmesh.TextureCoordinates[face.C].Y);
                        UV0.Add(rmesh.TextureCoordinates[face.D].X);
                        UV0.Add(rmesh.TextureCoordinates[face.D].Y);
                    }
                }
            }
        }
    }
}
