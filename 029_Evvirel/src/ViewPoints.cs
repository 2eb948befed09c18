/*
 * Builds a single "Home view" viewpoint from the active AutoCAD document and adds it to the given
 * sheets. If the editor reports a current view, that view gives the camera; otherwise the camera
 * looks at the drawing extents from one corner. The camera is then moved into the vim axis
 * convention, divided by the drawing scale, and marked as the home viewpoint.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;

namespace Evvirel
{
    class ViewPoints
    {
        public static void CreateViewPoint(VSHEETS sheets, string docId)
        {
            try
            {
                Document autoCADDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                ViewTableRecord viewTableRe = autoCADDoc.Editor.GetCurrentView();

                double scale = Utils.GetScale();
                Database db = autoCADDoc.Database;
                // Refreshes Extmin and Extmax, which the fallback branch reads when there is no
                // current view.
                db.UpdateExt(false);
                Vector3d eye = new Vector3d();
                Vector3d forward = new Vector3d();
                Vector3d up = new Vector3d();

                if (viewTableRe != null)
                {
                    // ViewDirection points from the target toward the camera, so the eye is the
                    // target plus that vector, and forward is its negation normalised to unit
                    // length.
                    Point3d pp = viewTableRe.Target.Add(viewTableRe.ViewDirection);
                    eye = new Vector3d(pp.X, pp.Y, pp.Z);
                    forward = viewTableRe.ViewDirection.Negate();
                    forward = forward.DivideBy(forward.Length);

                    // For example, with forward (0,1,0) the horizontal part rotated to (1,0,0),
                    // crossed with forward, gives up (0,0,1).
                    up = new Vector3d(forward.X, forward.Y, 0.0);
                    // A view looking straight up or down has no horizontal part, so world Y is
                    // used as up.
                    if (up.IsZeroLength())
                    {
                        up = new Vector3d(0.0, 1.0, 0.0);
                    }
                    else
                    {
                        up = up.DivideBy(up.Length);
                        up = new Vector3d(up.Y, -up.X, 0.0);
                        up = up.CrossProduct(forward);
                    }
                }
                else
                {
                    //View
                    Vector3d max = db.Extmax.GetAsVector();
                    // The corner (max X, min Y, max Z) looks toward the extents centre, and
                    // stepping back the full corner distance puts the eye at that corner.
                    Vector3d min = db.Extmin.GetAsVector();
                    Vector3d center = (max + min) / 2;
                    Vector3d mountingPoint = new Vector3d(max.X, min.Y, max.Z);
                    Vector3d dir = center - mountingPoint;
                    forward = dir.GetNormal();
                    dir = mountingPoint - center;
                    double distance = dir.Length;
                    eye = center - (forward * distance);
                    up = new Vector3d(0, 1, 0);

                }

                // The same eye position and forward X give the same text, so the hashed guid
                // repeats for that camera.
                StringBuilder guidStr = new StringBuilder();
                guidStr.Append(eye.X);
                guidStr.Append(eye.Y);
                guidStr.Append(eye.Z);
                guidStr.Append(forward.X);

                vim.CameraTransform5 camera = new vim.CameraTransform5();
                // AutoCAD Z becomes vim y, and X and Y are negated into vim x and z; only the
                // position is divided by scale because direction vectors are unit length.
                camera.position = new vim.Vector3d { x = -(eye.X / scale), y = (eye.Z / scale), z = -(eye.Y / scale) };
                camera.forward = new vim.Vector3 { x = (float)-forward.X, y = (float)forward.Z, z = -(float)forward.Y };
                camera.up = new vim.Vector3
                {
                    x = (float)-up.X,
                    y = (float)up.Z,
                    z = -(float)up.Y
                };
                camera.fov = 45f;

                vim.SViewPoint5Import viewPoint = new vim.SViewPoint5Import
                {
                    guid = guidStr.ToString().GetHashCode().ToString(),
                    name = "Home view",
                    camera = camera,
                    owningSourceId = docId
                };

                viewPoint.sections = new List<vim.SPlane5> { };

                // On any exception the error is logged and no viewpoint is added.
                sheets.Viewpoints5.homeGuid = viewPoint.guid;
                sheets.Add(viewPoint);
            }
            catch (Exception ex)
            {
                amazon.lib.Log.WriteError("CreateViewPoint", ex);
            }
        }
    }
}
