/*
 * Groups consecutive mesh faces of one color into a single surface entry of a Cmesh. Build one
 * before adding positions: it either starts a surface with a new material or continues a last
 * surface of the same color. Call Close after adding positions, which sets the count and stores
 * this object in the last slot.
 */
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Evvirel
{
    public class ColorSurface : vimexp.SurfaceDef
    {
        public Vector3d m_color;

        public ColorSurface(Vector3d color, Cmesh mesh)
        {
            // Starts a new surface at Positions.Count / 3, e.g. 30 positions give a start of 10.
            if (mesh.data.surfaces == null || mesh.data.surfaces.Count == 0)
            {
                MaterialDesc material = new MaterialDesc(color);
                mesh.AddMaterial(material);
                startPointIndex = mesh.Positions.Count / 3;

                m_color = color;
                if (mesh.data.surfaces == null)
                    mesh.data.surfaces = new System.Collections.Generic.List<vimexp.SurfaceDef>();
                mesh.data.surfaces.Add(this);
            }
            else
            {
                // A same-colored last surface is copied here and replaced by this object in Close.
                // If the last surface is not a ColorSurface, this object is never added.
                ColorSurface lastSurface = mesh.data.surfaces.Last() as ColorSurface;
                if (lastSurface != null)
                {
                    if (lastSurface.m_color == color)
                    {
                        m_color = color;
                        startPointIndex = lastSurface.startPointIndex;
                        face_count = lastSurface.face_count;
                    }
                    else
                    {
                        m_color = color;
                        MaterialDesc material = new MaterialDesc(color);
                        mesh.AddMaterial(material);
                        startPointIndex = mesh.Positions.Count / 3;

                        mesh.data.surfaces.Add(this);
                    }
                }
            }
        }

        public void Close(Cmesh mesh)
        {
            // E.g. start 10 with 48 positions now gives 16 - 10 = 6.
            face_count = mesh.Positions.Count / 3 - startPointIndex;
            if (mesh.data.surfaces.Last() is ColorSurface)
                mesh.data.surfaces[mesh.data.surfaces.Count - 1] = this;
        }
    }
}
