/*
 * Turns one mesh into an IFC faceted brep through the IfcEngine SDAI calls. Each vertex becomes
 * one shared cartesian point. Each group of three indices becomes a face, made of a polyloop
 * inside an outer bound, and the faces are collected in a closed shell. The constructor registers
 * the factory on the model as its MeshFactory, so the model can call CreateShell for each mesh it
 * receives.
 */
using ExportToIFC.Models;
using vim;
using vimed;
using static IfcEngine.x86_64;

namespace ExportToIFC.Builders
{
    /// <summary>
    /// Makes the shell of a mesh in the model: a faceted brep of its triangles, styled with its material's colour.
    /// </summary>
    public class RDFMeshFactory
    {
        readonly IfcFileFactory Model;
        readonly double Scale;
        readonly ArgsExportIFC.IFCType Type;

        public RDFMeshFactory(IfcFileFactory model, double scale, ArgsExportIFC.IFCType type)
        {
            Model = model;
            Scale = scale;
            Type = type;
            // Registration happens in the constructor, so building the factory is enough to hook
            // it into the model.
            model.MeshFactory = this;
        }

        /// <summary>
        /// 0 when the mesh has no whole triangle. Vertices stay in the mesh's units; the mapped item's transform
        /// scales them.
        /// </summary>
        public long CreateShell(Fragment mesh)
        {
            if (mesh?.vertices == null || mesh.indices == null || mesh.indices.Length < 3)
                return 0;
            // Points are made once per vertex and then shared by every face that indexes them, so
            // a vertex used by six triangles is still a single IFC point.
            var points = new long[mesh.vertices.Length];
            for (var i = 0; i < points.Length; i++)
            {
                var v = mesh.vertices[i];
                points[i] = Model.CreateCartesianPointInstance(v.x, v.y, v.z);
            }
            var closedShell = Model.CreateInstance("IFCCLOSEDSHELL");
            var faces = sdaiCreateAggrBN(closedShell, "CfsFaces");
            // The bound is t + 2, so a trailing partial triangle is dropped. For example, 7
            // indices give triangles at t = 0 and t = 3, and t = 6 stops because 8 is not less
            // than 7.
            for (var t = 0; t + 2 < mesh.indices.Length; t += 3)
            {
                var loop = Model.CreateInstance("IFCPOLYLOOP");
                var polygon = sdaiCreateAggrBN(loop, "Polygon");
                for (var k = 0; k < 3; k++)
                    sdaiAppend(polygon, sdaiINSTANCE, points[mesh.indices[t + k]]);
                var bound = Model.CreateInstance("IFCFACEOUTERBOUND");
                sdaiPutAttrBN(bound, "Bound", sdaiINSTANCE, loop);
                // Each loop keeps the winding order of the mesh indices, because the bound is
                // marked "T" (same sense).
                sdaiPutAttrBN(bound, "Orientation", sdaiBOOLEAN, "T");
                var face = Model.CreateInstance("IFCFACE");
                sdaiAppend(sdaiCreateAggrBN(face, "Bounds"), sdaiINSTANCE, bound);
                sdaiAppend(faces, sdaiINSTANCE, face);
            }
            var brep = Model.CreateInstance("IFCFACETEDBREP");
            sdaiPutAttrBN(brep, "Outer", sdaiINSTANCE, closedShell);
            // A mesh without a material yields an uncoloured brep; the diffuse colour is passed
            // for both colour arguments.
            if (mesh.material != null)
                new IfcColors(Model.ModelInstance, mesh.material.diffuse, mesh.material.diffuse, mesh.material.transparency).Apply(brep);
            return brep;
        }
    }
}
