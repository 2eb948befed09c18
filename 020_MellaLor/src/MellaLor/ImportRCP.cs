/*
 * Imports a ReCap point cloud without reading its points here. A native call gives the minimum
 * corner and the point count. Load then stores one three-point mesh per chunk of points, each
 * tagged with the file path and part index, under one node translated to that corner.
 * createPointMesh builds those meshes and is also used by the LAS import. ExtractPreview copies a
 * JPEG from an archive into the project preview.
 */
using amazon.lib;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.IO;
using vim;
using vimexp;
using SurfaceDef = vimexp.SurfaceDef;

namespace MellaLor
{
    class ImportRCP
    {
        internal static bool GetSceneCenter(string path, out vim.Vector3d vCenter)
        {
            double[] vmin = new double[3];
            UInt64[] points_count = new UInt64[1];
            if (PInvoke.getProjectInfo(path, vmin, points_count) != 0)
            {
                vCenter = new vim.Vector3d();
                return false;
            }
            vCenter = new vim.Vector3d(vmin[0], vmin[1], vmin[2]);

            return true;
        }

        /// <summary>
        /// The points (0,0,1), (0,0,2) and (0,0,3) make the one face the surface covers; the mesh
        /// records sourceFile, partIndex and the source kind rather than point data.
        /// </summary>
        internal static Mesh createPointMesh(string file_path, int part_index, MeshDesc.PointCloudSource src)
        {
            Mesh packagemesh = new Mesh(true);
            packagemesh.data.topology = MeshDesc.TopologyType.Points;
            SurfaceDef surfacedef = new SurfaceDef();
            surfacedef.first_face = packagemesh.Indexes.Count / 3;
            packagemesh.Indexes.Add(0);
            packagemesh.Indexes.Add(1);
            packagemesh.Indexes.Add(2);
            packagemesh.AddPoint(0, 0, 1, true);
            packagemesh.AddPoint(0, 0, 2, true);
            packagemesh.AddPoint(0, 0, 3, true);
            surfacedef.face_count = 1;
            packagemesh.data.surfaces.Add(surfacedef);
            packagemesh.data.sourceFile = file_path;
            packagemesh.data.partIndex = part_index;
            packagemesh.data.pointCloudSource = src;

            return packagemesh;
        }

        internal static ResultInfo Load(string path, Scene scene, Evvirel.ProgressBar pb)
        {
            try
            {
                scene.ParseMatLib("empty");
                
                Mat_Linker matLinker = new Mat_Linker();
                double[] vmin = new double[3];
                UInt64[] points_count = new UInt64[1];
                // Native failure gives Error_BadFormat and zero points gives Warning_NoData, both
                // before any point cloud or node is started.
                if (PInvoke.getProjectInfo(path, vmin, points_count) != 0)
                    return new ResultInfo(Result.Error_BadFormat, "getProjectInfo failed");

                else if (points_count[0] == 0)
                    return new ResultInfo(Result.Warning_NoData, "no points at file");

                UInt64 chunk = 0;
                vimexp.Vector3d vCenter = new vimexp.Vector3d(vmin[0], vmin[1], vmin[2]);

                string category = LocResources.Resources.PointCloudCategory;
                ElementInfo ei = new ElementInfo(ElementInfo.Flags.Elems);
                scene.StartPointCloud("Scan", out ei.entityId);

                NodeData shapenode = new NodeData();
                shapenode.transform = Transform_d.CreateTranslation(vCenter.x, vCenter.y, vCenter.z);
                int index = 0;
                
                // One mesh per 64000 points: 150000 points run chunk 0, 64000 and 128000, which
                // gives parts 0 to 2. A loadRecapToVimexp setting of 0 stops the loop after the
                // first mesh.
                while (chunk < points_count[0])
                {
                    Mesh packagemesh = createPointMesh(path, index, MeshDesc.PointCloudSource.Recap);
                    scene.StoreMesh(packagemesh, matLinker, ref shapenode);
                    if (ralveto.Utils.GlobalConfig.SettingsInstance.loadRecapToVimexp == 0)
                        break;

                    chunk += 64000; ++index;
                }

                scene.DoneNode(ei, shapenode);
                // The reported total is the file's count, however many meshes were stored.
                scene.stats.geom.points = points_count[0];

                return ResultInfo.Ok;
            }
            catch (Exception ex)
            {
                Log.WriteError("LoadRCP", ex);
                return ResultInfo.FromException(ex, "LoadRCP");
            }
        }

        /// <summary>
        /// Every failure is only logged, so a missing preview never stops the caller.
        /// </summary>
        internal static void ExtractPreview(Project prj, string obj_file_path, string outDir)
        {
            try
            {
                string extractDir = outDir;
                FastZipEvents events = new FastZipEvents();
                FastZip zip = new FastZip(events);
                string previewName = null;
                // The first completed file stops the scan, so at most one JPEG is extracted and
                // its name kept.
                events.CompletedFile = (object sender, ICSharpCode.SharpZipLib.Core.ScanEventArgs e) =>
                {
                    previewName = e.Name;
                    e.ContinueRunning = false;
                };
                // The +\.jpg$ filter includes only entries whose names end in .jpg.
                zip.ExtractZip(obj_file_path, extractDir, "+\\.jpg$");
                if (!string.IsNullOrEmpty(previewName))
                {
                    // The transform turns the archive entry name into the path it was written to
                    // under extractDir.
                    WindowsNameTransform transform = new WindowsNameTransform(extractDir);
                    string file_name = transform.TransformFile(previewName);
                    using (FileStream file = new FileStream(file_name, FileMode.Open))
                    {
                        prj.WritePreview(file);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("FAILED to create preview : " + ex.Message);
            }
        }

    }
}
