using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using vimexp;

namespace Evvirel
{
    public partial class AutoCADScene
    {
        /// <summary>A layer's node: the entities exported until its DoneEntity hang under it.</summary>
        public void StartLayer(LayerTableRecord layer)
        {
            _entityExport.StartEntity(layer);
            PushEntity();
        }

        /// <summary>
        /// One entity of the drawing: a point cloud keeps its source file; every other entity draws itself
        /// (curves and regions through their exporters, the rest through WorldDraw, or ViewportDraw when the
        /// world draw gave nothing) into one mesh, which becomes the entity's node once closed.
        /// </summary>
        public void ExportAutoCADEntity(Entity entity)
        {
            ExportStats.num_modelitems++;
            if (!entity.Visible)
                return;
            if (entity is PointCloudEx pcex)
            {
                if (Export.exportArgs.export_params.point_cloud)
                    ExportPartOfPointCloud(pcex);
                return;
            }
            CollecteAnalysisElevation(entity);

            Color color = entity.Color;
            int entityId = _entityExport.StartEntity(entity);
            PushEntity();
            var mesh = new Cmesh();
            if (entity is Curve curve)
                ExportCurve(curve, entityId, color, mesh);
            else if (entity is Region region)
                ExportRegion(region, entityId, color, mesh);
            else
            {
                entity.WorldDraw(new EvvirelWorldDraw(color, entityId, entity, mesh));
                if (mesh.Positions.Count == 0)
                    entity.ViewportDraw(new EvvirelViewportDraw(color, entityId, entity, mesh));
            }
            // Close numbers the points and gives the mesh its id; it answers false for a mesh without points.
            if (mesh.Close())
            {
                ExportRutine(mesh, entityId, entity);
                AddBBoxPoint(mesh, null);
                ExportStats.num_modelitems_withmesh++;
            }
            _entityExport.DoneEntity();
        }

        /// <summary>A region's face, drawn with the region's colour and material.</summary>
        public void ExportRegion(Region region, int entityId, Color br_color, Cmesh mesh)
        {
            if (mesh == null)
                return;
            region.WorldDraw(new EvvirelWorldDraw(br_color, entityId, region, mesh));
        }
    }
}
