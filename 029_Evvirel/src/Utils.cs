/*
 * Helpers for exporting an AutoCAD drawing: they convert drawing units and coordinate frames into
 * the exporter's transform and unit types, resolve layer colors and render materials, detect which
 * host and assemblies are loaded, and locate project and sheet-set files.
 * CalculateOrthoCameraPosition samples a spiral of lines across a saved view and calls
 * BoundsToBrep, which turns an entity's bounding box into six face regions, to find where a line
 * first meets geometry. GetOverrideMaterial and GetColorByLayer read through the shared
 * Export.m_transaction, so that transaction must be open, while the camera search uses the
 * transaction its caller passes. ExportSettings.Create resets global flags, builds defaults from
 * them, then loads a settings file and validates the mesh precision.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using System.Windows;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.Colors;
using vib = ralveto;
using Log = amazon.lib.Log;
using acdb = Autodesk.AutoCAD.DatabaseServices;
using acge = Autodesk.AutoCAD.Geometry;
using acg = Autodesk.AutoCAD.Geometry;
using acui = Autodesk.AutoCAD.EditorInput;
using acbr = Autodesk.AutoCAD.BoundaryRepresentation;
using acm = Autodesk.AutoCAD.Geometry;
using col = System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;
using pnp = Autodesk.ProcessPower;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using aecdb = Autodesk.Aec.DatabaseServices;
using ACSMCOMPONENTS23Lib;
using pipe = Autodesk.ProcessPower.PnP3dObjects;
using IAcSmCustomPersist = ACSMCOMPONENTS23Lib.IAcSmCustomPersist;
using pb = Autodesk.ProcessPower.ProjectManager;
using System.IO;
using System.Diagnostics.Eventing;
using System.Runtime.CompilerServices;
namespace Evvirel
{
    class Utils
    {
        /// <summary>
        /// Tests whether line l meets the axis-aligned bounding box of ent. It builds the box's six
        /// faces as closed 3D polylines, turns them into regions and asks a Brep of each region for
        /// line hits. Returns true if any face is hit. closest is updated in place to whichever of
        /// its incoming value and each hit point lies nearer to position, so the caller's starting
        /// value acts as the first candidate. Returns false for a null entity, an entity without
        /// bounds, or when region creation throws first.
        /// </summary>
        private static bool BoundsToBrep(Entity ent, Point3d position, ref Point3d closest, Line3d l)
        {
            DBObjectCollection objcol = new DBObjectCollection();
            bool result = false;
            if (ent != null)
            {
                if (ent.Bounds.HasValue)
                {
                    Extents3d b = ent.Bounds.Value;
                    // Boxes thinner than 0.001 drawing units along any axis are skipped, because a
                    // zero extent collapses some faces to lines. For example, a flat 2D entity
                    // with no Z extent returns false here.
                    double ban_size = 0.001;
                    if (Math.Abs(b.MaxPoint.X - b.MinPoint.X) < ban_size ||
                        Math.Abs(b.MaxPoint.Y - b.MinPoint.Y) < ban_size ||
                        Math.Abs(b.MaxPoint.Z - b.MinPoint.Z) < ban_size)
                        return result;
                    // Face at minimum Y. The following blocks build the faces at maximum Y,
                    // minimum X, maximum X, minimum Z and maximum Z, each as four corners closed
                    // back to the first.
                    Point3dCollection collection = new Point3dCollection();
                    collection.Add(b.MinPoint);
                    collection.Add(new Point3d(b.MinPoint.X, b.MinPoint.Y, b.MaxPoint.Z));
                    collection.Add(new Point3d(b.MaxPoint.X, b.MinPoint.Y, b.MaxPoint.Z));
                    collection.Add(new Point3d(b.MaxPoint.X, b.MinPoint.Y, b.MinPoint.Z));
                    Polyline3d p = new Polyline3d(Poly3dType.SimplePoly, collection, true);
                    objcol.Add(p);

                    collection = new Point3dCollection();
                    collection.Add(new Point3d(b.MinPoint.X, b.MaxPoint.Y, b.MinPoint.Z));
                    collection.Add(new Point3d(b.MinPoint.X, b.MaxPoint.Y, b.MaxPoint.Z));
                    collection.Add(new Point3d(b.MaxPoint.X, b.MaxPoint.Y, b.MaxPoint.Z));
                    collection.Add(new Point3d(b.MaxPoint.X, b.MaxPoint.Y, b.MinPoint.Z));
                    p = new Polyline3d(Poly3dType.SimplePoly, collection, true);
                    objcol.Add(p);

                    collection = new Point3dCollection();
                    collection.Add(b.MinPoint);
                    collection.Add(new Point3d(b.MinPoint.X, b.MinPoint.Y, b.MaxPoint.Z));
                    collection.Add(new Point3d(b.MinPoint.X, b.MaxPoint.Y, b.MaxPoint.Z));
                    collection.Add(new Point3d(b.MinPoint.X, b.MaxPoint.Y, b.MinPoint.Z));
                    p = new Polyline3d(Poly3dType.SimplePoly, collection, true);
                    objcol.Add(p);

                    collection = new Point3dCollection();
                    collection.Add(b.MaxPoint);
                    collection.Add(new Point3d(b.MaxPoint.X, b.MaxPoint.Y, b.MinPoint.Z));
                    collection.Add(new Point3d(b.MaxPoint.X, b.MinPoint.Y, b.MinPoint.Z));
                    collection.Add(new Point3d(b.MaxPoint.X, b.MinPoint.Y, b.MaxPoint.Z));
                    p = new Polyline3d(Poly3dType.SimplePoly, collection, true);
                    objcol.Add(p);

                    collection = new Point3dCollection();
                    collection.Add(b.MinPoint);
                    collection.Add(new Point3d(b.MinPoint.X, b.MaxPoint.Y, b.MinPoint.Z));
                    collection.Add(new Point3d(b.MaxPoint.X, b.MaxPoint.Y, b.MinPoint.Z));
                    collection.Add(new Point3d(b.MaxPoint.X, b.MinPoint.Y, b.MinPoint.Z));
                    p = new Polyline3d(Poly3dType.SimplePoly, collection, true);
                    objcol.Add(p);

                    collection = new Point3dCollection();
                    collection.Add(b.MaxPoint);
                    collection.Add(new Point3d(b.MaxPoint.X, b.MinPoint.Y, b.MaxPoint.Z));
                    collection.Add(new Point3d(b.MinPoint.X, b.MinPoint.Y, b.MaxPoint.Z));
                    collection.Add(new Point3d(b.MinPoint.X, b.MaxPoint.Y, b.MaxPoint.Z));
                    p = new Polyline3d(Poly3dType.SimplePoly, collection, true);
                    objcol.Add(p);
                    // Any exception from region or Brep work is swallowed, leaving result as set
                    // by the faces already processed.
                    try
                    {
                        // Each closed planar polyline yields one region, so a hit on its Brep
                        // means the line crosses that face of the box.
                        foreach (Region r in Region.CreateFromCurves(objcol))
                        {

                            acbr.Brep obj = new acbr.Brep(r);
                            var hits = obj.GetLineContainment(l, 2);
                            if (hits != null && hits.Length > 0)
                            {
                                result = true;

                                foreach (acbr.Hit hit in hits)
                                {
                                    // Keeps the nearer of the current closest and this hit,
                                    // measured from position. On a tie the hit point is taken.
                                    closest = (position - closest).Length < (position - hit.Point).Length ? closest : hit.Point;
                                }
                            }
                            obj.Dispose();
                            r.Dispose();
                        }
                    }
                    catch (System.Exception ex)
                    {

                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Searches for a camera point in front of geometry along the view direction of acView.
        /// Starting at the view centre, it samples points on an outward spiral, lays a line along
        /// the view direction through each, and stops at the first sample whose line meets a
        /// model-space entity's bounding box. The result is backed off from that hit by the view
        /// height and returned multiplied by the drawing-to-feet factor. Requires an active
        /// document and an open transaction tr.
        /// </summary>
        public static acg.Point3d CalculateOrthoCameraPosition(Transaction tr, acdb.ViewTableRecord acView, acg.Point3d position)
        {
            acg.Point3d target = position;
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            acdb.Database db = doc.Database;
            acui.Editor ed = doc.Editor;
            // Factor from drawing units to feet. For a millimetre drawing it is 1/304.8, so 5000.0
            // / scale below is 1,524,000 mm, which is 5000 ft in drawing units.
            double scale = acdb.UnitsConverter.GetConversionFactor(db.Insunits, acdb.UnitsValue.Feet);
            try
            {
                acdb.BlockTable acBlkTbl = tr.GetObject(db.BlockTableId, acdb.OpenMode.ForRead) as acdb.BlockTable;
                acdb.BlockTableRecord msbtr = tr.GetObject(acBlkTbl[acdb.BlockTableRecord.ModelSpace], acdb.OpenMode.ForRead) as acdb.BlockTableRecord;
                var vpId = db.CurrentViewportTableRecordId;
                
                // With no current viewport the search is skipped, and the input position is
                // returned scaled.
                if(!vpId.IsNull)
                {
                    var vp = tr.GetObject(db.CurrentViewportTableRecordId, acdb.OpenMode.ForRead) as acdb.ViewportTableRecord;

                    // up holds the view direction rather than an up vector. It is the normal for
                    // PlaneToWorld and the axis of the twist rotation.
                    acg.Vector3d up = acView.ViewDirection;
                    acg.Point2d center = acView.CenterPoint;
                    acg.Point3d target_ = acView.Target;
                    double rotation = acView.ViewTwist;
                    double distance = acView.Height;

                    double width = acView.Width;

                    // PreMultiplyBy(A) yields A * this. worldToCamera therefore applies
                    // PlaneToWorld for the view direction, then a move to the view target, then a
                    // rotation by minus the view twist about the view direction through the
                    // target, carrying view-plane points into world coordinates.
                    acg.Matrix3d displacementToTarget = acg.Matrix3d.PlaneToWorld(up);
                    displacementToTarget = displacementToTarget.PreMultiplyBy(acg.Matrix3d.Displacement(target_ - acg.Point3d.Origin));
                    acg.Matrix3d worldToCamera = displacementToTarget.PreMultiplyBy(acg.Matrix3d.Rotation(-rotation, up, target_));

                    acg.Point3d tmpPoint = new acg.Point3d(acView.CenterPoint.X, acView.CenterPoint.Y, 0);

                    // Unit view direction, used to push each sample forward and pull it back to
                    // form its test line.
                    acge.Vector3d view_dir = acView.ViewDirection / acView.ViewDirection.Length;

                    // Spiral parameters: angle advances by 0.5 rad and incrementAngle by 0.1 per
                    // step. Step k therefore sits at 0.05·k·cos(0.5k)·Width and
                    // 0.05·k·sin(0.5k)·Height from the centre, and step 0 is the centre itself.
                    double angle = 0;
                    double newAngle = 0.1;
                    double increment = 0.5;
                    double incrementAngle = 0;

                    double xAngle = 0;
                    double yAngle = 0;

                    bool isCollision = false;
                    while (!isCollision)
                    {
                        tmpPoint = new acg.Point3d(acView.CenterPoint.X + xAngle * incrementAngle * acView.Width / 2, acView.CenterPoint.Y + yAngle * incrementAngle * acView.Height / 2, 0);

                        // Gives up once a sample leaves a window of one full width and height
                        // around the centre, returning the input position scaled. Each offset is
                        // at most 0.05·k times Width or Height, so samples k = 0 to 20 are always
                        // tested.
                        if (tmpPoint.X > acView.CenterPoint.X + acView.Width ||
                            tmpPoint.X < acView.CenterPoint.X - acView.Width ||
                            tmpPoint.Y > acView.CenterPoint.Y + acView.Height ||
                            tmpPoint.Y < acView.CenterPoint.Y - acView.Height)
                            return target.MultiplyBy(scale);


                        // The spiral advances after the sample is placed, so these values take
                        // effect on the next iteration.
                        angle += increment;
                        incrementAngle += newAngle;
                        xAngle = Math.Cos(angle);
                        yAngle = Math.Sin(angle);
                        tmpPoint = tmpPoint.TransformBy(worldToCamera);
                        // The test line runs from 5000 ft in front of the sample (position) to
                        // 5000 ft behind it (a). a starts at the far end and is passed as the
                        // closest candidate, so a hit replaces it only when nearer to position.
                        var a = tmpPoint.Subtract(view_dir * 5000.0 / scale);
                        position = tmpPoint.Add(view_dir * 5000.0 / scale);
                        Line3d l = new Line3d(position, a);
                        var hits = new Point3dCollection();
                        // Block references are exploded one level and each part is tested, so each
                        // part's own box is checked rather than the reference's combined box.
                        foreach (acdb.ObjectId id in msbtr)
                        {
                            var entity = tr.GetObject(id, acdb.OpenMode.ForRead) as acdb.Entity;
                            acdb.DBObjectCollection col = new acdb.DBObjectCollection();
                            if(entity is acdb.BlockReference)
                            {
                                entity.Explode(col);
                                foreach (var o in col)
                                {
                                    isCollision |= BoundsToBrep(o as acdb.Entity, position, ref a, l);
                                }
                            }
                            else
                            {
                                isCollision |= BoundsToBrep(entity, position, ref a, l);
                            }
                            // The search stops at the first entity with a hit. a then holds the
                            // nearest hit among that entity's boxes, or among the boxes of all
                            // parts of that one exploded reference.
                            if (isCollision)
                                break;
                        }

                        if (isCollision)
                        {
                            // The camera moves back from the hit by the view height along the unit
                            // view direction. For a height of 10 and direction (0,0,1), a hit at
                            // (2,3,4) gives (2,3,14) before scaling.
                            position = a + view_dir.MultiplyBy(acView.Height);
                        }
                    }
                }

            }
            catch (System.Exception ex)
            {
                // After a failure the last computed position is still returned, scaled. If the
                // failure came before the loop, that is the input position.
                Log.Write("During creating viewpoint exception occured {0}", ex.ToString());
            }
            return position.MultiplyBy(scale);
        }
        // returns AutoCAD version
        public static string GetAutoCADVersionInfo()
        {
            // TryGetSystemVariable yields null for an undefined variable, and that part becomes
            // n/a. The result is the product and then the version, joined by one space.
            object acadVer = AcadApp.TryGetSystemVariable("ACADVER");
            object acadProd = AcadApp.TryGetSystemVariable("PRODUCT");

            string version = string.Format("{0} {1}",
                (acadProd == null ? "n/a" : acadProd.ToString()),
                (acadVer == null ? "n/a" : acadVer.ToString()));
            return version;
        }

        // returns default SiteLocation
        public static vim.SiteLocation GetSiteLocation()
        {

            // Fixed values regardless of the drawing: latitude 45, longitude 0, empty place name
            // and zero angle.
            vim.SiteLocation site = new vim.SiteLocation();

            site.Latitude = 45.0;
            site.Longitude = 0.0;
            site.PlaceName = "";
            site.Angle = 0.0;

            return site;
        }



        // gets ObjectId of material that is used for rendering (texture ...)
        public static ObjectId GetOverrideMaterial(aecdb.MaterialDefinition matdef)
        {
            // Returns the id of the first override whose display properties are a
            // DisplayPropertiesMaterial with a surface rendering material set. Other kinds are
            // skipped, and ObjectId.Null means none qualified.
            foreach (aecdb.OverrideDisplayProperties odp in matdef.Overrides)
            {
                var dpm = Export.m_transaction.GetObject(odp.DisplayPropertyId, OpenMode.ForRead) as aecdb.DisplayPropertiesMaterial;
                if(dpm != null)
                {
                    if(dpm.SurfaceRenderingMaterialId != ObjectId.Null)
                    {
                        // The direct cast throws InvalidCastException if the id refers to
                        // something other than a Material.
                        var mat = (Material)Export.m_transaction.GetObject(dpm.SurfaceRenderingMaterialId, OpenMode.ForRead);
                        return mat.Id;
                    }
                }
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Returns drawing units per foot for several units, for example 304.8 for millimetres,
        /// 30.48 for centimetres, 12 for inches and 1 for feet. Every unit without a case,
        /// Undefined included, returns 12 as inches do.
        /// </summary>
        public static double GetScale()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            switch (doc.Database.Insunits)
            {
                case UnitsValue.Meters:
                    return 0.3048780487804878;
                case UnitsValue.Centimeters:
                    return 30.48;
                case UnitsValue.Millimeters:
                    return 304.8;
                case UnitsValue.Feet:
                    return 1;
                case UnitsValue.Inches:
                    return 12;
            }
            return 12;
        }

        public static string GetPlant3DProjectPath()
        {
            string result = String.Empty;
            try
            {
                // The result is the path of Project.xml inside the current project folder. It is
                // an empty string when no project is open or the project API throws, and the
                // file's existence is not checked.
                pnp.ProjectManager.PlantProject curProject = pnp.PlantInstance.PlantApplication.CurrentProject;
                if (curProject != null)
                {
                    result = Path.Combine(curProject.ProjectFolderPath, "Project.xml");
                }
            }
            catch (System.Exception ex)
            {
                Log.Write("During GetPlant3DProjectPath Exception occured: {0}", ex.ToString());
            }
            return result;
        }

        /// <summary>
        /// Walks each sheet-set database the manager has open and returns true at the first whose
        /// file name occurs anywhere inside sheet_set_path. string.Contains is ordinal and
        /// case-sensitive, so differently cased paths do not match, and a null sheet_set_path
        /// throws.
        /// </summary>
        public static bool IsSheetSetLoaded(string sheet_set_path)
        {
            IAcSmSheetSetMgr manager = new AcSmSheetSetMgr();
            IAcSmEnumDatabase enumerator = manager.GetDatabaseEnumerator();
            var sss = enumerator.Next();
            while (sss != null)
            {
                var sname = sss.GetFileName();
                if (sheet_set_path.Contains(sname))
                {
                    return true;
                }
                sss = enumerator.Next();
            }
            return false;
        }

        /// <summary>
        /// A pure translation by offset, with no axis reordering, unlike ToTransformD.
        /// </summary>
        internal static vim.Transform_d GetTransform(vimexp.Vector3d offset)
        {
            return vim.Transform_d.CreateTranslation(offset.x, offset.y, offset.z);
        }


        /// <summary>
        /// Re-expresses the matrix's coordinate system with reordered, sign-flipped axes: the X
        /// axis becomes (x, z, y), the Z axis becomes the new Y basis as (-x, z, -y), and the Y
        /// axis becomes the new Z basis as (x, -z, y). Only the origin is scaled, so origin (1,2,3)
        /// with scale 12 gives (-12, 36, -24). The overload below repeats this mapping, so the two
        /// must change together.
        /// </summary>
        public static vim.Transform_d ToTransformD(acm.Matrix3d mat, double scale)
        {
            acm.CoordinateSystem3d cs = mat.CoordinateSystem3d;
            vim.Transform_d transformD = new vim.Transform_d();
            transformD.BasisX = new vim.Vector3d(cs.Xaxis.X, cs.Xaxis.Z, cs.Xaxis.Y);
            transformD.BasisY = new vim.Vector3d(-cs.Zaxis.X, cs.Zaxis.Z, -cs.Zaxis.Y);
            transformD.BasisZ = new vim.Vector3d(cs.Yaxis.X, -cs.Yaxis.Z, cs.Yaxis.Y);
            transformD.Orig = new vim.Vector3d(-cs.Origin.X * scale, cs.Origin.Z * scale, -cs.Origin.Y * scale);
            return transformD;
        }

        /// <summary>
        /// Same mapping as the Matrix3d overload, taking the coordinate system directly.
        /// </summary>
        public static vim.Transform_d ToTransformD(acg.CoordinateSystem3d cs, double scale)
        {
            vim.Transform_d transformD = new vim.Transform_d();
            transformD.BasisX = new vim.Vector3d(cs.Xaxis.X, cs.Xaxis.Z, cs.Xaxis.Y);
            transformD.BasisY = new vim.Vector3d(-cs.Zaxis.X, cs.Zaxis.Z, -cs.Zaxis.Y);
            transformD.BasisZ = new vim.Vector3d(cs.Yaxis.X, -cs.Yaxis.Z, cs.Yaxis.Y);
            transformD.Orig = new vim.Vector3d(-cs.Origin.X * scale, cs.Origin.Z * scale, -cs.Origin.Y * scale);
            return transformD;
        }

        /// <summary>
        /// True only when the roamable root folder path contains "Plant 3D" (case-sensitive) and a
        /// loaded assembly's lowercased name contains pnpprojectmanagermgd. The next two methods
        /// use the same two-step test with their own folder and assembly strings.
        /// </summary>
        public static bool IsPlant3DApp()
        {
            if (HostApplicationServices.Current.RoamableRootFolder.Contains("Plant 3D"))
            {
                var asms = AppDomain.CurrentDomain.GetAssemblies();

                foreach (var asm in asms)
                {
                    // The search runs over the assembly's full display name, including version and
                    // culture, after lowercasing.
                    if (asm.GetName().ToString().ToLower().Contains("pnpprojectmanagermgd"))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        public static bool IsCivil3DApp()
        {

            if (HostApplicationServices.Current.RoamableRootFolder.Contains("C3D"))
            {
                var asms = AppDomain.CurrentDomain.GetAssemblies();

                foreach (var asm in asms)
                {
                    if (asm.GetName().ToString().ToLower().Contains("aeccadpmgd"))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public static bool IsArchApp()
        {
            if (HostApplicationServices.Current.RoamableRootFolder.Contains("ACA"))
            {
                var asms = AppDomain.CurrentDomain.GetAssemblies();

                foreach (var asm in asms)
                {
                    if (asm.GetName().ToString().ToLower().Contains("aecbasemgd"))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Checks loaded assemblies only, with no folder test, so any host that has loaded an
        /// assembly whose name contains fabricationcore returns true.
        /// </summary>
        public static bool IsFabricationApp()
        {
            var asms = AppDomain.CurrentDomain.GetAssemblies();

            foreach (var asm in asms)
            {
                if (asm.GetName().ToString().ToLower().Contains("fabricationcore"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a rotation whose third column is dir and whose first two columns are unit vectors
        /// N and V perpendicular to it, with no translation. dir is expected to be unit length,
        /// since it enters the matrix as given and the test against 1 below only separates the case
        /// along X.
        /// </summary>
        public static Matrix3d GetMatrixByNormal(Vector3d dir)
        {
            Vector3d N = new Vector3d();
            // When dir is not along X, N = dir × X. For dir = (0,0,1) this gives N = (0,1,0) and
            // then V = N × dir = (1,0,0). Along ±X that cross product would be zero, so N is fixed
            // at -Y, and for dir = (1,0,0) V becomes (0,0,1).
            if (Math.Abs(dir.X) < 1)
            {
                N = dir.CrossProduct(acg.Vector3d.XAxis);
                N = N.GetNormal();
            }
            else
                N = -acg.Vector3d.YAxis;

            Vector3d V = N.CrossProduct(dir);
            V = V.GetNormal();

            // Values are given row by row, so N, V and dir fill the columns and the last row is
            // (0,0,0,1).
            return new Matrix3d(new double[] { N.X, V.X, dir.X, 0.0, N.Y, V.Y, dir.Y, 0.0, N.Z, V.Z, dir.Z, 0.0, 0.0, 0.0, 0.0, 1.0 });
        }

        /// <summary>
        /// Returns br_color for entities on layer "0" when one is supplied, otherwise the color of
        /// the entity's layer. The entity's own color is never read. The layer is opened through
        /// Export.m_transaction.
        /// </summary>
        public static Color GetColorByLayer(Entity ent, Color br_color)
        {
            ObjectId layerid = ent.LayerId;
            LayerTableRecord ltr = (LayerTableRecord)Export.m_transaction.GetObject(layerid, OpenMode.ForRead);
            // The name test is exact and case-sensitive, and a null br_color falls through to the
            // layer color.
            if (ltr.Name == "0" && br_color != null)
            {
                return br_color;
            }
            return ltr.Color;
        }

        /// <summary>
        /// Both overloads ignore their argument and return a path from a fixed name, "Entity" here
        /// and "Layer" below, so every entity or layer gets the same path.
        /// </summary>
        public static vim.EntityPath CreateEntityPathFromName(Entity entity)
        {
            return vim.EntityPath.CreateFromName("Entity");
        }
        public static vim.EntityPath CreateEntityPathFromName(LayerTableRecord layer)
        {
            return vim.EntityPath.CreateFromName("Layer");
        }

        /// <summary>
        /// Maps the active drawing's insertion units onto the exporter's unit enum. Undefined is
        /// logged and treated as feet, while any value without a case falls to inches.
        /// </summary>
        internal class UnitInfo : vimexp.Utils.UnitInfo
        {
            public override void SetUnits()
            {
                var db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;

                switch (db.Insunits)
                {
                    case Autodesk.AutoCAD.DatabaseServices.UnitsValue.Undefined:
                        Log.Write("UnitsValue is Undefined. Using FEET as default value");
                        units = vimexp.Units.FEET;
                        break;
                    case Autodesk.AutoCAD.DatabaseServices.UnitsValue.Meters:
                        units = vimexp.Units.METERS;
                        break;
                    case Autodesk.AutoCAD.DatabaseServices.UnitsValue.Centimeters:
                        units = vimexp.Units.CENTIMETERS;
                        break;
                    case Autodesk.AutoCAD.DatabaseServices.UnitsValue.Millimeters:
                        units = vimexp.Units.MILLIMETERS;
                        break;
                    case Autodesk.AutoCAD.DatabaseServices.UnitsValue.Feet:
                        units = vimexp.Units.FEET;
                        break;
                    case Autodesk.AutoCAD.DatabaseServices.UnitsValue.Inches:
                        units = vimexp.Units.INCHES;
                        break;
                    case Autodesk.AutoCAD.DatabaseServices.UnitsValue.Yards:
                        units = vimexp.Units.YARDS;
                        break;
                    case Autodesk.AutoCAD.DatabaseServices.UnitsValue.Kilometers:
                        units = vimexp.Units.KILOMETERS;
                        break;
                    case Autodesk.AutoCAD.DatabaseServices.UnitsValue.Miles:
                        units = vimexp.Units.MILES;
                        break;
                    case Autodesk.AutoCAD.DatabaseServices.UnitsValue.Microns:
                        units = vimexp.Units.MICROMETERS;
                        break;
                    case Autodesk.AutoCAD.DatabaseServices.UnitsValue.Mils:
                        units = vimexp.Units.MILS;
                        break;
                    case Autodesk.AutoCAD.DatabaseServices.UnitsValue.MicroInches:
                        units = vimexp.Units.MICROINCHES;
                        break;
                    default:
                        units = vimexp.Units.INCHES;
                        break;
                }
            }
        }

        /// <summary>
        /// Export options. The int constructor sets defaults and then overrides three of them from
        /// global configuration, and Create lets a settings file adjust them. Properties not set
        /// there, such as FileVersion, CheckCylinder and SkipTextObjects, start false or 0.
        /// </summary>
        internal class ExportSettings
        {
            private const int Version = 0;
            public bool SplitNWDToScenes { get; private set; }
            public int MaxDepth { get; private set; }
            public bool NoProps { get; private set; }
            public bool SceneTransform { get; private set; }
            public bool SFL_props { get; private set; }
            public bool CheckGeomExist { get; private set; }
            public bool LogAllModelItem { get; private set; }
            public int FileVersion { get; private set; }
            public bool CheckCylinder { get; private set; }
            public bool UseDefaultModelMatrix { get; private set; }
            public bool AddNodeForMultiplyRoots { get; private set; }
            public int LimitedMeshPrecision { get; private set; }
            public bool SkipTextObjects { get; private set; }

            /// <summary>
            /// The int argument is not read. It only separates this constructor, which applies
            /// defaults and configuration, from the public one.
            /// </summary>
            private ExportSettings(int dummy)
            {
                this.MaxDepth = 50;
                this.SplitNWDToScenes = true;
                this.NoProps = false;
                this.SceneTransform = false;
                this.SFL_props = true;
                this.CheckGeomExist = true;
                this.UseDefaultModelMatrix = false;
                this.AddNodeForMultiplyRoots = true;
                this.LimitedMeshPrecision = 1000;

                // Must run after the defaults are set, because each configured value is compared
                // with its default and only a difference is logged and applied.
                LoadFromRegistry();
            }

            private void LoadFromRegistry()
            {
                // The current MaxDepth of 50 is passed in, and a different returned value replaces
                // it. For example, a returned 20 is logged and set.
                int maxDepth = vib.Utils.GlobalConfig.GetNavisMaxHierarchyDepth(this.MaxDepth);
                if (this.MaxDepth != maxDepth)
                {
                    Log.Write(string.Format("MaxDepth from registy = {0}", maxDepth));
                    this.MaxDepth = maxDepth;
                }

                // SplitNWDToScenes ends up true unless the SingleNWD flag is set.
                bool bSplitNWD = !vib.Utils.GlobalConfig.HasLogFlags(vib.Utils.GlobalConfig.LogFlag.SingleNWD); // it is logically inverted option!
                if (this.SplitNWDToScenes != bSplitNWD)
                {
                    Log.Write(string.Format("SplitNWDToScenes from registy = {0}", bSplitNWD));
                    this.SplitNWDToScenes = bSplitNWD;
                }

                bool noprops = vib.Utils.GlobalConfig.HasLogFlags(vib.Utils.GlobalConfig.LogFlag.NoProps);
                if (noprops != this.NoProps)
                {
                    Log.Write(string.Format("NoProps from registy = {0}", noprops));
                    this.NoProps = noprops;
                }
            }

            /// <summary>
            /// Leaves every property at false or 0 without reading configuration. Create does not
            /// call it.
            /// </summary>
            public ExportSettings()
            {
            }

            static public ExportSettings Create()
            {
                // Flags are reset first, because the constructor below reads them through
                // LoadFromRegistry.
                vib.Utils.GlobalConfig.ResetLogFlags();

                ExportSettings defaults = new ExportSettings(1);
                // MemberwiseClone copies every field, all value types here, so later changes to
                // alt_values do not reach defaults.
                ExportSettings alt_values = (ExportSettings)defaults.MemberwiseClone();
                // Loads navis_export_settings.txt with the defaults and their copy, and passes a
                // lambda that checks LimitedMeshPrecision on a settings object.
                return vib.Utils.GlobalConfig.LoadSettings<ExportSettings>("navis_export_settings.txt",
                    defaults, alt_values,
                    (s) =>
                    {
                        // The value must be a power of ten such as 1, 10 or 1000. For example,
                        // 1000 gives log 3 and is kept, while 500 gives about 2.699 and is reset
                        // to 1000. A negative value gives NaN, which never equals its truncation,
                        // so it is reset. Zero gives negative infinity, which equals its
                        // truncation and is kept.
                        double log = Math.Log10((double)s.LimitedMeshPrecision);
                        if (log != Math.Truncate(log))
                        {
                            Log.Write("Invalid LimitedMeshPrecision ({0}). Setting to default. ", s.LimitedMeshPrecision);
                            s.LimitedMeshPrecision = 1000;
                        }
                    }
                    );
            }

        }
    }
}
