/*
 * Imports a LAS point cloud into a Scene without reading its points here. A native call reports
 * the bounds and point count. One three-point mesh that carries the file path is then stored under
 * a node translated to the minimum corner. GetSceneCenter makes the same native call and returns
 * only that minimum corner.
 */
using amazon.lib;
using System;
using System.Linq;
using vim;
using vimexp;

namespace MellaLor
{
    class ImportLAS
    {
        internal static bool GetSceneCenter(string path, out vim.Vector3d vCenter)
        {
            double[] vmin = new double[3];
            double[] vmax = new double[3];
            UInt64[] points_count = new UInt64[1];
            // A nonzero return from the native call means failure; vCenter is then a default
            // vector and the result is false.
            if (PInvoke.getLASProjectInfo(path, vmin, vmax, points_count) != 0)
            {
                vCenter = new vim.Vector3d();
                return false;
            }
            vCenter = new vim.Vector3d(vmin[0], vmin[1], vmin[2]);

            return true;
        }

        internal static ResultInfo Load(string path, Scene scene, Evvirel.ProgressBar pb)
        {
            try
            {
                scene.ParseMatLib("empty");
                Mat_Linker matLinker = new Mat_Linker();
                double[] vmin = new double[3];
                double[] vmax = new double[3];
                UInt64[] points_count = new UInt64[1];
                // Native failure gives Error_BadFormat and zero points gives Warning_NoData, both
                // before any point cloud or node is started.
                if (PInvoke.getLASProjectInfo(path, vmin, vmax, points_count) != 0)
                    return new ResultInfo(Result.Error_BadFormat, "getProjectInfo failed");

                else if (points_count[0] == 0)
                    return new ResultInfo(Result.Warning_NoData, "no points at file");

                vimexp.Vector3d vCenter = new vimexp.Vector3d(vmin[0], vmin[1], vmin[2]);

                string category = LocResources.Resources.PointCloudCategory;
                ElementInfo ei = new ElementInfo(ElementInfo.Flags.Elems);
                scene.StartPointCloud("Scan", out ei.entityId);

                NodeData shapenode = new NodeData();
                shapenode.transform = Transform_d.CreateTranslation(vCenter.x, vCenter.y, vCenter.z);
                int index = 0;

                // Part index 0 and the Las source kind tag the single mesh, so the whole file is
                // one part.
                Mesh packagemesh = ImportRCP.createPointMesh(path, index, MeshDesc.PointCloudSource.Las);
                scene.StoreMesh(packagemesh, matLinker, ref shapenode);
                index++;
                
                vim.BoundingBoxXYZ bbox = new vim.BoundingBoxXYZ();
                bbox.SetCenterExtent(new vim.Vector3d(vmin[0], vmin[1], vmin[2]), new vim.Vector3d(vmax[0], vmax[1], vmax[2]));
                // Only a valid box widens scene.bbox; an invalid one is logged and left out.
                if (bbox.IsValid)
                    scene.bbox.Union(bbox);
                else
                    Log.Write(string.Format("ignored box invalid: ({0})", bbox));

                scene.DoneNode(ei, shapenode);

                // The point total comes from the file header, not from the three points of the
                // stored mesh.
                scene.stats.geom.points = points_count[0];
                return ResultInfo.Ok;
            }
            catch (Exception ex)
            {
                // Any exception becomes a failed ResultInfo, so callers get a result rather than a
                // throw.
                Log.WriteError("LoadLAS", ex);
                return ResultInfo.FromException(ex, "LoadLAS");
            }
        }
    }
}
