/*
 * Builds the export's home viewpoint from Inventor's active view camera and renders a preview
 * image of that view. CreateViewPoint converts the camera into a CameraTransform5, scaling by
 * SceneDesc.m_scale and mapping axes by SceneDesc.m_inv_coordinate_System. It then adds the
 * viewpoint to the sheets exporter as its home view. CreatePreviewPicture renders the same camera
 * to a JPEG and writes it as the project preview. Both methods log exceptions instead of throwing.
 */
using Inventor;
using System;
using System.Collections.Generic;
using vim;

namespace Evvirel
{
    class ViewPoint
    {
        public static void CreateViewPoint(VSHEETS sheets, Inventor.ApplicationAddInSite addInSiteObject)
        {
            try
            {
                double scale = SceneDesc.m_scale;
                Camera camera = (addInSiteObject.Application.ActiveView != null && addInSiteObject.Application.ActiveView.Camera != null) ? addInSiteObject.Application.ActiveView.Camera : null;

                TransientGeometry oTransGeom;
                oTransGeom = addInSiteObject.Application.TransientGeometry;

                CameraTransform5 camera_transform = new CameraTransform5();
                // Without a camera, a default is used: placed at the origin, looking along +X with
                // +Y up, fov 45.
                if (camera == null)
                {
                    camera_transform.position = new Vector3d();
                    camera_transform.forward = new vim.Vector3() { x = 1, y = 0, z = 0 };
                    camera_transform.up = new vim.Vector3() { x = 0, y = 1, z = 0 };
                    camera_transform.fov = 45;
                }
                else
                {
                    Matrix tr_matrix = camera.ModelToViewTransformation;
                    double[] m_data = new double[16];
                    tr_matrix.GetMatrixData(ref m_data);

                    // Forward is the unit vector from eye to target.
                    var forw = oTransGeom.CreateVector(camera.Target.X - camera.Eye.X, camera.Target.Y - camera.Eye.Y, camera.Target.Z - camera.Eye.Z);
                    forw.Normalize();
                    // Position is divided by the scale, but directions are not. With X_UP only x
                    // is negated; otherwise (x, y, z) becomes (-x, z, -y). For example, eye (10,
                    // 20, 30) with scale 10 gives (-1, 2, 3) or (-1, 3, -2).
                    if (SceneDesc.m_inv_coordinate_System == INV_CoordSystem.X_UP)
                    {
                        camera_transform.position = new vim.Vector3d() { x = -camera.Eye.X / scale, y = camera.Eye.Y / scale, z = camera.Eye.Z / scale};
                        camera_transform.forward = new vim.Vector3() { x = -(float)forw.X, y = (float)forw.Y, z = (float)forw.Z };
                        camera_transform.up = new vim.Vector3() { x = -(float)camera.UpVector.X, y = (float)camera.UpVector.Y, z = (float)camera.UpVector.Z };
                    }
                    else
                    {
                        camera_transform.position = new vim.Vector3d() { x = -camera.Eye.X / scale, y = camera.Eye.Z / scale, z = -camera.Eye.Y / scale };
                        camera_transform.forward = new vim.Vector3() { x = -(float)forw.X, y = (float)forw.Z, z = -(float)forw.Y };
                        camera_transform.up = new vim.Vector3() { x = -(float)camera.UpVector.X, y = (float)camera.UpVector.Z, z = -(float)camera.UpVector.Y };
                    }
                    camera_transform.fov = 50;

                }
                // The guid and the owning source are both the file name part of the active
                // document's display name, and this guid becomes the home view.
                vim.SViewPoint5Import vp = new vim.SViewPoint5Import() { guid = System.IO.Path.GetFileName(addInSiteObject.Application.ActiveDocument.DisplayName), name = "Home view" };
                vp.camera = camera_transform;
                vp.owningSourceId = System.IO.Path.GetFileName(addInSiteObject.Application.ActiveDocument.DisplayName);
                vp.sections = new List<vim.SPlane5>();
                
                sheets.Viewpoints5.homeGuid = vp.guid;
                sheets.Add(vp);
            }
            catch (Exception ex)
            {
                // If anything throws, for example with no active document, no viewpoint is added
                // and the error is only logged.
                amazon.lib.Log.Write("During creating of Viewpoint exception ocurred: ", ex.ToString());
            }
        }
        public static void CreatePreviewPicture(Inventor.ApplicationAddInSite addInSiteObject)
        {
            try
            {
                Camera camera = (addInSiteObject.Application.ActiveView != null && addInSiteObject.Application.ActiveView.Camera != null) ? addInSiteObject.Application.ActiveView.Camera : null;
                if (camera != null)
                {
                    // Renders at 694 by 461 pixels and saves as JPEG. With no active camera, no
                    // preview is written.
                    var pic = camera.CreateImage(694, 461);
                    System.Drawing.Image res = CyteTra.AxHostConverter.PictureDispToImage(pic);
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                    {
                        res.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                        Export.project.WritePreview(ms);
                    }
                }
            }
            catch (Exception ex)
            {
                amazon.lib.Log.WriteError("On CreatePreviewPicture exception occurred: ", ex);
            }
        }
    }
}
