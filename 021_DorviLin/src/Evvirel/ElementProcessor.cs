/*
 * Gathers an element's facets into one mesh. The overrides for the element's transform, display
 * parameters and material symbology each store the latest value they are given. ProcessFacets
 * appends each facet set's points, transformed and then divided by the scene's units-per-storage
 * value, and appends its indices shifted past the points already held. Close then picks a material
 * and finishes the mesh.
 */
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;

namespace Evvirel
{
    /// <summary>
    /// Receives an element's graphics from ElementGraphicsOutput.Process and gathers its facets
    /// into one mesh in scene units (the current scene's UORs per foot), with the element's
    /// material.
    /// </summary>
    public class ElementProcessor : ElementGraphicsProcessor
    {
        public Element m_element;
        public Mesh m_mesh = new Mesh();
        private DTransform3d m_transform = DTransform3d.Identity;
        private ElementDisplayParameters m_displayParams;
        private MaterialDesc m_material;

        public ElementProcessor(Element element)
        {
            m_element = element;
        }

        public override void AnnounceTransform(DTransform3d trans)
        {
            m_transform = trans;
        }

        public override void AnnounceElementDisplayParameters(ElementDisplayParameters displayParams)
        {
            m_displayParams = displayParams;
        }

        public override void AnnounceElementMatSymbology(ElementMatSymbology matSymb)
        {
            m_material = new MaterialDesc(matSymb, m_element);
        }

        public override BentleyStatus ProcessFacets(PolyfaceHeader meshData, bool filled)
        {
            // Scaling example: with 1200 units per storage unit, a transformed x of 2400 is stored
            // as 2.0.
            double uor = ((SceneDesc)Export.GetScene().SceneDesc).m_UorPerStorage;
            // Offset for this facet set's indices: if the mesh already holds 8 points, index 3
            // here is stored as 11.
            uint first = (uint)m_mesh.Positions.Count;
            foreach (DPoint3d p in meshData.Point)
            {
                DPoint3d t = m_transform.Multiply(p);
                m_mesh.AddPoint(t.X / uor, t.Y / uor, t.Z / uor);
            }
            foreach (int i in meshData.PointIndex)
                m_mesh.Indexes.Add(first + (uint)i);
            return BentleyStatus.Success;
        }

        /// <summary>
        /// Ends the mesh; false when the element gave no triangles.
        /// </summary>
        public bool Close()
        {
            // Fewer than three indices cannot form a triangle, so no material or surface is added.
            if (m_mesh.Indexes.Count < 3)
                return false;
            // The material comes from the symbology if one was announced, else from the display
            // parameters, else the default.
            m_mesh.AddMaterial(m_material ?? (m_displayParams != null ? new MaterialDesc(m_displayParams, m_element) : new MaterialDesc(m_element)));
            m_mesh.End();
            return true;
        }
    }
}
