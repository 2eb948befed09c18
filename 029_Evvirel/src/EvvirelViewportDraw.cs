/*
 * Routes an AutoCAD entity's viewport drawing into an EvvirelViewGeometry, which is built over an
 * optional Cmesh, and answers every other query with fixed values. EvvirelViewportDraw hands the
 * same geometry object out as both Geometry and RawGeometry. Its SubEntityTraits wraps that same
 * object, so traits changes and drawn primitives meet in one place. The view is an EvvirelViewPort
 * with identity transforms and pass-through perspective, so coordinates reach the geometry in
 * world space without any view-dependent mapping.
 */
using System;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Color = Autodesk.AutoCAD.Colors.Color;
using Viewport = Autodesk.AutoCAD.GraphicsInterface.Viewport;

namespace Evvirel
{
	class EvvirelViewportDraw : ViewportDraw
	{
		/// <summary>
		/// One instance serves Geometry, RawGeometry and the traits object built in the
		/// constructor.
		/// </summary>
		private EvvirelViewGeometry geometry;
    private EvvirelContextV context;
    private SubEntityTraits subEntityTraits;
    private Document doc;
    private Database db;
    private Editor ed;
    private Viewport viewport;
    private ObjectId viewportId;
    private ViewTableRecord acView;

    /// <summary>A viewport draw of one entity into the mesh, seen through the active drawing's current view.</summary>
    public EvvirelViewportDraw(Color br_color, int entityId, Entity ent, Cmesh mesh = null)
    {
      // Document, database and editor are taken from the drawing active when this object is made,
      // and viewportId below comes from that same database.
      doc = Application.DocumentManager.MdiActiveDocument;
      db = doc.Database;
      ed = doc.Editor;
      acView = ed.GetCurrentView();
      geometry = new EvvirelViewGeometry(br_color, entityId, ent, mesh);
      context = new EvvirelContextV();
      // The traits share the geometry and the color passed to the constructor, and are bound to
      // ObjectId.Null rather than to an entity id.
      subEntityTraits = new EvvirelSubVEntityTraits(geometry, br_color, ObjectId.Null);
      viewport = new EvvirelViewPort();
      viewportId = db.CurrentViewportTableRecordId;
    }

    public override ViewportGeometry Geometry { get { return geometry; } }

    public override Viewport Viewport
    {
			get { return viewport; }
    }

    public override ObjectId ViewportObjectId
    {
			get { return viewportId; }
    }

    /// <summary>
    /// Every id is accepted without being checked.
    /// </summary>
    public override bool IsValidId(IntPtr id)
    {
      return true;
    }

    public override int SequenceNumber
    {
      get { return 0; }
    }

		public override Context Context
		{
			get { return context; }
		}

		/// <summary>
		/// Each request gets 0.5 whatever the deviation type or point, so tessellation accuracy
		/// does not depend on the view or zoom.
		/// </summary>
		public override double Deviation(DeviationType deviationType, Point3d pointOnCurve)
    {
      return 0.5;
    }

    public override bool IsDragging
    {
      get { return false; }
    }

    public override int NumberOfIsolines
    {
      get { return 10; }
    }

    public override Geometry RawGeometry
    {
      get { return geometry; }
    }

    public override bool RegenAbort
    {
      get { return false; }
    }

    /// <summary>
    /// Reports a render-command regeneration to the drawn entities; IsDragging and RegenAbort stay
    /// false so drawing always runs to the end.
    /// </summary>
    public override RegenType RegenType
    {
      get { return RegenType.RenderCommand; }
    }

		public override SubEntityTraits SubEntityTraits
		{
			get { return subEntityTraits; }
    }
  }

	/// <summary>
	/// A fixed viewport: no transform, no clipping, one pixel per unit, and a camera at the origin
	/// aimed at (1,1,1) with Z up.
	/// </summary>
	public class EvvirelViewPort : Viewport
	{
    /// <summary>
    /// All four transforms are identity, so eye, model and world coordinates are the same.
    /// </summary>
    public override Matrix3d EyeToModelTransform
    {
      get
      {
        return Matrix3d.Identity;
      }
    }

    public override Matrix3d EyeToWorldTransform
    {
      get
      {
        return Matrix3d.Identity;
      }
    }

    public override Matrix3d WorldToEyeTransform
    {
      get
      {
        return Matrix3d.Identity;
      }
    }

    public override Matrix3d ModelToEyeTransform
    {
      get
      {
        return Matrix3d.Identity;
      }
    }

    public override FrontAndBackClipping FrontAndBackClipping
    {
      get
      {
        // Both front and back clipping are off, so the distances 1000 and -1000 have no effect.
        return new FrontAndBackClipping(false, false, 1000, -1000);
      }
    }

    /// <summary>
    /// Any point maps to one pixel per drawing unit in each direction.
    /// </summary>
    public override Point2d GetNumPixelsInUnitSquare(Point3d givenWorldPoint)
    {
      return new Point2d(1, 1);
    }

    public override bool IsPerspective
    {
      get
      {
        return true;
      }
    }

    public override int AcadWindowId
    {
      get
      {
        return 0;
      }
    }

    public override Point3d CameraLocation
    {
      get
      {
        return new Point3d();
      }
    }

    public override Point3d CameraTarget
    {
      get
      {
        return new Point3d(1,1,1);
      }
    }

    public override Vector3d CameraUpVector
    {
      get
      {
        return new Vector3d(0,0,1);
      }
    }

    public override IntPtr ViewportId
    {
      get
      {
        return IntPtr.Zero;
      }
    }

    public override double LinetypeGenerationCriteria
    {
      get
      {
        return 1;
      }
    }

    public override double LinetypeScaleMultiplier
    {
      get
      {
        return 1;
      }
    }

    
    public override Extents2d DeviceContextViewportCorners
    {
      get
      {
        return new Extents2d();
      }
    }

    /// <summary>
    /// This and DoInversePerspective both return the input unchanged, so a point sent through one
    /// and then the other comes back the same.
    /// </summary>
    public override Point3d DoPerspective(Point3d value)
    {
      return value;
    }

    public override Point3d DoInversePerspective(Point3d value)
    {
      return value;
    }

    public override Vector3d ViewDirection
    {
      get
      {
        // Only the view direction comes from the base class; every other value here is fixed.
        return base.ViewDirection;
      }
    }
  }
}
