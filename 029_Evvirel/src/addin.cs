/*
 * Turns the graphics AutoCAD entities emit while drawing into Cmesh geometry, and registers the
 * add-in's commands. During WorldDraw, EvvirelSubEntityTraits copies colour, true colour and
 * material into the public fields of an EvvirelWorldGeometry. That geometry then stamps those
 * fields onto each accepted primitive as a MaterialDesc. Drawing a BlockTableRecord walks its
 * entities and sends each one, by type, to a nested WorldDraw, a ViewportDraw or the Export scene.
 * Model transforms go onto the mesh, or onto the shared TransformStack when there is no mesh. The
 * command methods forward to the AutocadToBeldelin singleton and return early when it is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using DorviLin;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using System.Windows;
using Autodesk.AutoCAD.GraphicsInterface;
using static ralveto.Utils;

namespace Evvirel
{
	/// <summary>
	/// Receives the graphics an entity emits during WorldDraw and turns them into mesh data.
	/// Colour, true colour and material are pushed in through EvvirelSubEntityTraits before each
	/// primitive arrives. Most primitives are accepted and dropped, and returning true lets drawing
	/// continue.
	/// </summary>
	class EvvirelWorldGeometry : WorldGeometry
	{
		/// <summary>
		/// Fallback colour for every MaterialDesc and nested draw; the traits' Color setter
		/// overwrites it whenever an ACI colour is pushed.
		/// </summary>
		public Color blockRef_color;
		/// <summary>
		/// Set to true only by the traits' TrueColor setter, and nothing here resets it, so once
		/// true every later primitive from this instance carries true_color.
		/// </summary>
		public bool isUse_TrueColor = false;
		public Autodesk.AutoCAD.Colors.EntityColor true_color = new EntityColor(0);
		/// <summary>
		/// Material id last pushed through the traits, passed unchanged into each MaterialDesc.
		/// </summary>
		public Autodesk.AutoCAD.DatabaseServices.ObjectId m_acad_current_matId = ObjectId.Null;
		private Autodesk.AutoCAD.DatabaseServices.Entity m_entity;
		/// <summary>
		/// May be null; then geometry callbacks add nothing, and transforms go to the shared
		/// TransformStack instead.
		/// </summary>
		private Cmesh m_mesh;
		private int m_entityId;

		public EvvirelWorldGeometry(Color br_color, int entityId, Autodesk.AutoCAD.DatabaseServices.Entity ent, Cmesh mesh = null)
		{
			m_entityId = entityId;
			m_mesh = mesh;
			blockRef_color = br_color;
			m_entity = ent;
		}
		public override void SetExtents(Extents3d extents)
		{
		}

		public override void StartAttributesSegment()
		{
		}

		public override bool Circle(Point3d center, double radius, Vector3d normal)
		{
			// Builds a database Circle from the emitted centre, normal and radius so the mesh can
			// consume an ordinary entity.
			Circle circle = new Circle(center, normal, radius);
			// Thickness is half the radius, so a circle of radius 2 is extruded by 1.
			circle.Thickness = radius * 0.5;
			// The four-argument MaterialDesc form is used only after a true colour has been
			// pushed; otherwise the ACI colour and material id stand alone.
			var mat_desc = isUse_TrueColor ? new MaterialDesc(m_entity, blockRef_color, m_acad_current_matId, true_color) : new MaterialDesc(m_entity, blockRef_color, m_acad_current_matId);
			if (m_mesh != null)
			{
				// The material is registered right before the geometry it belongs to, so keep this
				// order in every callback.
				m_mesh.AddMaterial(mat_desc);
				m_mesh.AddCircle(circle);
			}
			return true;
		}

		public override bool Circle(Point3d firstPoint, Point3d secondPoint, Point3d thirdPoint)
		{
			return true;
		}

		public override bool CircularArc(Point3d center, double radius, Vector3d normal, Vector3d startVector, double sweepAngle, ArcType arcType)
		{
			return true;
		}

		public override bool CircularArc(Point3d start, Point3d point, Point3d endingPoint, ArcType arcType)
		{
			return true;
		}
		/// <summary>
		/// Handles two kinds of drawable: a Line goes straight to the mesh, and a BlockTableRecord
		/// is expanded entity by entity; anything else is ignored.
		/// </summary>
		public override bool Draw(Drawable value)
		{
			var line = value as Line;
			if (line != null)
			{
				var mat_desc = new MaterialDesc(m_entity, blockRef_color, m_acad_current_matId, true_color);
				if (m_mesh != null)
				{
					m_mesh.AddMaterial(mat_desc);
					m_mesh.AddLine(value as Autodesk.AutoCAD.DatabaseServices.Line);
				}
				return true;
			}
			var btr = value as Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;
			if (btr != null)
			{

				// Faces and polyface meshes are collected here and drawn only after every other
				// entity in the block.
				List<Entity> poolFaces = new List<Entity>();
				foreach (var id in btr)
				{
					// Starts from the block colour and switches to the layer colour for ByLayer
					// entities, but only nested block references below receive this value.
					Color c = blockRef_color;

					// Reads through Export's shared transaction, so Draw must run while that
					// transaction is still open.
					Entity ent = Export.m_transaction.GetObject(id, OpenMode.ForRead) as Entity;
					if (ent.EntityColor.IsByLayer)
					{
						c = Utils.GetColorByLayer(ent, blockRef_color);
					}
					// Solids and surfaces are tessellated through a fresh WorldDraw that shares
					// this mesh and entity id; continue skips the rest of the chain.
					if (ent is Solid3d || ent is Autodesk.AutoCAD.DatabaseServices.Surface)
					{
						ent.WorldDraw(new EvvirelWorldDraw(blockRef_color, m_entityId, ent, m_mesh));
						continue;
					}
					else if (ent is Curve)
						Export.GetScene().ExportCurve(ent as Curve, m_entityId, blockRef_color, m_mesh);
					else if (ent is Region)
						Export.GetScene().ExportRegion(ent as Region, m_entityId, blockRef_color, m_mesh);
					else if (ent is Face || ent is PolyFaceMesh)
						poolFaces.Add(ent);
					else if (ent is BlockReference)
					{
						// Hidden nested block references are skipped entirely.
						if (ent.Visible)
							ent.WorldDraw(new EvvirelWorldDraw(c, m_entityId, ent, m_mesh));

					}
					else
					{
						// Counts positions before ViewportDraw to detect whether it produced
						// anything. For example, if the count is 120 before and still 120 after,
						// WorldDraw is tried as well.
						int c0 = m_mesh.Positions.Count;
						ent.ViewportDraw(new EvvirelViewportDraw(blockRef_color, m_entityId, ent, m_mesh));
						if (c0 == m_mesh.Positions.Count)//lets try with WORLDDRAW
							ent.WorldDraw(new EvvirelWorldDraw(blockRef_color, m_entityId, ent, m_mesh));
					}
				}

				// Deferred faces are drawn with the block colour, not the layer colour.
				if (poolFaces.Count > 0)
				{
					foreach (var ent in poolFaces)
						ent.WorldDraw(new EvvirelWorldDraw(blockRef_color, m_entityId, ent, m_mesh));
				}
			}
			return true;
		}

		public override bool EllipticalArc(Point3d center, Vector3d normal, double majorAxisLength, double minorAxisLength, double startDegreeInRads, double endDegreeInRads, double tiltDegreeInRads, ArcType arcType)
		{
			return true;
		}

		public override bool Image(ImageBGRA32 imageSource, Point3d position, Vector3d u, Vector3d v)
		{
			return true;
		}

		public override bool Image(ImageBGRA32 imageSource, Point3d position, Vector3d u, Vector3d v, TransparencyMode transparencyMode)
		{
			return true;
		}
		

		/// <summary>
		/// Points form a rows by columns grid, which AddSurface receives together with its
		/// dimensions.
		/// </summary>
		public override bool Mesh(int rows, int columns, Point3dCollection points, EdgeData edgeData, FaceData faceData, VertexData vertexData, bool bAutoGenerateNormals)
		{
			amazon.lib.Log.Write("WD: OnMesh");
			var mat_desc = isUse_TrueColor ? new MaterialDesc(m_entity, blockRef_color, m_acad_current_matId, true_color) : new MaterialDesc(m_entity, blockRef_color, m_acad_current_matId);
			if (m_mesh != null)
			{
				m_mesh.AddMaterial(mat_desc);
				m_mesh.AddSurface(points, rows, columns, vertexData, m_entity, null);
			}
			return true;
		}

		/// <summary>
		/// Reports identity because transforms are tracked by the push and pop calls rather than
		/// read back here.
		/// </summary>
		public override Matrix3d ModelToWorldTransform
		{
			get { return Matrix3d.Identity; }
		}

		public override bool OwnerDraw(GdiDrawObject gdiDrawObject, Point3d position, Vector3d u, Vector3d v)
		{
			return true;
		}

		public override bool PolyPolygon(UInt32Collection numPolygonPositions, Point3dCollection polygonPositions, UInt32Collection numPolygonPoints, Point3dCollection polygonPoints, EntityColorCollection outlineColors, LinetypeCollection outlineTypes, EntityColorCollection fillColors, TransparencyCollection fillOpacities)
		{
			return true;
		}

		public override bool PolyPolyline(PolylineCollection polylineCollection)
		{
			return true;
		}

		/// <summary>
		/// A single polygon becomes a surface built from its point list alone.
		/// </summary>
		public override bool Polygon(Point3dCollection points)
		{
			var mat_desc = isUse_TrueColor ? new MaterialDesc(m_entity, blockRef_color, m_acad_current_matId, true_color) : new MaterialDesc(m_entity, blockRef_color, m_acad_current_matId);
			if (m_mesh != null)
			{
				m_mesh.AddMaterial(mat_desc);
				m_mesh.AddSurface(points, m_entity, null);
			}
			return true;
		}

		public override bool Polyline(Point3dCollection points, Vector3d normal, IntPtr subEntityMarker)
		{
			// Polyline points are kept only when the export parameters enable lines; they are
			// added as a surface, not as line geometry.
			if (Export.exportArgs.export_params.lines && m_mesh != null)
			{
				var mat_desc = isUse_TrueColor ? new MaterialDesc(m_entity, blockRef_color, m_acad_current_matId, true_color) : new MaterialDesc(m_entity, blockRef_color, m_acad_current_matId);
				m_mesh.AddMaterial(mat_desc);
				m_mesh.AddPolylineAsSurface(points);
			}
			return true;
		}

		public override bool Polyline(Autodesk.AutoCAD.GraphicsInterface.Polyline polylineObj)
		{
			return true;
		}

		public override bool Polyline(Autodesk.AutoCAD.DatabaseServices.Polyline value, int fromIndex, int segments)
		{
			return true;
		}

		public override bool Polypoint(Point3dCollection points, Vector3dCollection normals, IntPtrCollection subentityMarkers)
		{
			return true;
		}

		public override void PopClipBoundary()
		{
		}

		/// <summary>
		/// Pops from the same target that PushModelTransform uses, chosen by whether m_mesh is
		/// null, so pushes and pops stay paired for this instance.
		/// </summary>
		public override bool PopModelTransform()
		{
			if (m_mesh != null)
				m_mesh.PopTransform();
			else
				TransformStack.PopTransform();
			return true;
		}

		public override bool PushClipBoundary(ClipBoundary boundary)
		{
			return true;
		}

		/// <summary>
		/// Converts a plane normal into a matrix with PlaneToWorld and reuses the matrix overload,
		/// so both overloads push onto the same stack.
		/// </summary>
		public override bool PushModelTransform(Vector3d normal)
		{
			return PushModelTransform(Matrix3d.PlaneToWorld(normal));
		}

		public override bool PushModelTransform(Matrix3d matrix)
		{
			if (m_mesh != null)
				m_mesh.PushTransform(matrix);
			else
				TransformStack.PushTransform(matrix);
			return true;
		}

		/// <summary>
		/// Orientation, position and scale transforms push nothing and report identity.
		/// </summary>
		public override Matrix3d PushOrientationTransform(OrientationBehavior behavior)
		{
			return Matrix3d.Identity;
		}

		public override Matrix3d PushPositionTransform(PositionBehavior behavior, Point3d offset)
		{
			return Matrix3d.Identity;
		}

		public override Matrix3d PushPositionTransform(PositionBehavior behavior, Point2d offset)
		{
			return Matrix3d.Identity;
		}

		public override Matrix3d PushScaleTransform(ScaleBehavior behavior, Point3d extents)
		{
			return Matrix3d.Identity;
		}

		public override Matrix3d PushScaleTransform(ScaleBehavior behavior, Point2d extents)
		{
			return Matrix3d.Identity;
		}

		public override bool Ray(Point3d point1, Point3d point2)
		{
			return true;
		}

		public override bool RowOfDots(int count, Point3d start, Vector3d step)
		{
			return true;
		}

		/// <summary>
		/// Shell faces arrive as an integer face list over the shared point array and are passed to
		/// AddSurface with the vertex data.
		/// </summary>
		public override bool Shell(Point3dCollection points, IntegerCollection faces, EdgeData edgeData, FaceData faceData, VertexData vertexData, bool bAutoGenerateNormals)
		{
			amazon.lib.Log.Write("WD: OnShell ");

			var mat_desc = isUse_TrueColor ? new MaterialDesc(m_entity, blockRef_color, m_acad_current_matId, true_color) : new MaterialDesc(m_entity, blockRef_color, m_acad_current_matId);
			if (m_mesh != null)
			{
				m_mesh.AddMaterial(mat_desc);
				m_mesh.AddSurface(points, faces, vertexData, m_entity, null);
			}
			return true;
		}

		public override bool Text(Point3d position, Vector3d normal, Vector3d direction, double height, double width, double oblique, string message)
		{
			return true;
		}

		public override bool Text(Point3d position, Vector3d normal, Vector3d direction, string message, bool raw, TextStyle textStyle)
		{
			return true;
		}

		public override bool WorldLine(Point3d startPoint, Point3d endPoint)
		{
			return true;
		}

		public override Matrix3d WorldToModelTransform
		{
			get { return Matrix3d.Identity; }
		}

		public override bool Xline(Point3d point1, Point3d point2)
		{
			return true;
		}

		public override bool Edge(Curve2dCollection e)
		{
			return true;
		}
	}
	/// <summary>
	/// Drawing context handed to entities: it uses the working database and reports no clipping,
	/// plotting or PostScript output, with nesting enabled.
	/// </summary>
	public class EvvirelContext : Context
	{
		private Autodesk.AutoCAD.DatabaseServices.Entity m_ent;

		public EvvirelContext(Autodesk.AutoCAD.DatabaseServices.Entity ent)
		{
			m_ent = ent;
		}

		public override Autodesk.AutoCAD.DatabaseServices.Database Database
		{
			get { return Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase; }
		}

		public override bool IsBoundaryClipping
		{
			get { return false; }
		}

		public override bool IsPlotGeneration
		{
			get { return false; }
		}

		public override bool IsPostScriptOut
		{
			get { return false; }
		}

		public override bool IsNesting
		{
			get { return true; }
		}
	}
	/// <summary>
	/// Traits object whose setters mostly just store values; only Color, Material and TrueColor
	/// also write into the linked geometry, which is how colour reaches later primitives.
	/// </summary>
	class EvvirelSubEntityTraits : SubEntityTraits
	{
		private EvvirelWorldGeometry m_geometry;

		public EvvirelSubEntityTraits(EvvirelWorldGeometry geometry)
		{
			m_geometry = geometry;
		}

		private short color;
		private int drawFlags;
		private Fill fill;
		private FillType fillType;
		private ObjectId layer;
		private ObjectId lineType;
		private double lineTypeScale;
		private LineWeight lineWeight;
		private Mapper mapper;
		private ObjectId material;
		private PlotStyleDescriptor plotStyleDescriptor;
		private bool sectionable;
		private bool selectionOnlyGeometry;
		private IntPtr markerId;
		private ShadowFlags shadowFlags;
		private double thickness;
		private Transparency transparency;
		private EntityColor trueColor;
		private ObjectId visualStyle;

		public override short Color
		{
			get
			{
				return color;
			}
			set
			{
				color = value;
				// Converts the ACI index into a Color; for example, a value of 1 becomes the ByAci
				// colour with index 1, which replaces blockRef_color.
				m_geometry.blockRef_color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, value);
			}
		}

		public override int DrawFlags
		{
			get
			{
				return drawFlags;
			}
			set
			{
				drawFlags = value;
			}
		}

		public override Fill Fill
		{
			get
			{
				return fill;
			}
			set
			{
				fill = value;
			}
		}

		public override FillType FillType
		{
			get
			{
				return fillType;
			}
			set
			{
				fillType = value;
			}
		}

		public override ObjectId Layer
		{
			get
			{
				return layer;
			}
			set
			{
				layer = value;
			}
		}

		public override ObjectId LineType
		{
			get
			{
				return lineType;
			}
			set
			{
				lineType = value;
			}
		}

		public override double LineTypeScale
		{
			get
			{
				return lineTypeScale;
			}
			set
			{
				lineTypeScale = value;
			}
		}
		public override LineWeight LineWeight
		{
			get
			{
				return lineWeight;
			}
			set
			{
				lineWeight = value;
			}
		}

		public override Mapper Mapper
		{
			get
			{
				return mapper;
			}
			set
			{
				mapper = value;
			}
		}

		public override ObjectId Material
		{
			get
			{
				return material;
			}
			set
			{
				material = value;
				// Forwards the material id so primitives emitted after this call carry it.
				m_geometry.m_acad_current_matId = value;
			}
		}

		public override PlotStyleDescriptor PlotStyleDescriptor
		{
			get
			{
				return plotStyleDescriptor;
			}
			set
			{
				plotStyleDescriptor = value;
			}
		}

		public override bool Sectionable
		{
			get
			{
				return sectionable;
			}
			set
			{
				sectionable = value;
			}
		}

		public override bool SelectionOnlyGeometry
		{
			get
			{
				return selectionOnlyGeometry;
			}
			set
			{
				selectionOnlyGeometry = value;
			}
		}

		public override void SetSelectionMarker(IntPtr mrkrId)
		{
			markerId = mrkrId;
		}

		public override ShadowFlags ShadowFlags
		{
			get
			{
				// Always reports casting and receiving shadows, whatever value was last set.
				return ShadowFlags.ShadowsCastAndReceive;
			}
			set
			{
				shadowFlags = value;
			}
		}

		public override double Thickness
		{
			get
			{
				return thickness;
			}
			set
			{
				thickness = value;
			}
		}

		public override Transparency Transparency
		{
			get
			{
				return transparency;
			}
			set
			{
				transparency = value;
			}
		}

		public override EntityColor TrueColor
		{
			get
			{
				return trueColor;
			}
			set
			{
				// Stores the colour and raises the flag, which switches later primitives to the
				// four-argument MaterialDesc.
				m_geometry.true_color = value;
				m_geometry.isUse_TrueColor = true;
				trueColor = value;
			}
		}

		public override ObjectId VisualStyle
		{
			get
			{
				return visualStyle;
			}
			set
			{
				visualStyle = value;
			}
		}
	}
	/// <summary>
	/// Static access point that returns the AutocadToBeldelin singleton, which the commands below
	/// null-check.
	/// </summary>
	public class MarkersApp
	{		
		public static AutocadToBeldelin Instance
		{
			get { return AutocadToBeldelin.Instance; }
		}

		
	}
	public class CommandsAutocad5
	{
		/// <summary>
		/// UsePickSet lets the command see objects already selected when it starts.
		/// </summary>
		[CommandMethod("EvvirelExport5", CommandFlags.UsePickSet)]
		public void EvvirelExport5()
		{
			if (MarkersApp.Instance == null)
				return;
			MarkersApp.Instance.OnButtonExport();
		}

		[CommandMethod("ProjectLink5", CommandFlags.Transparent)]
		public void ProjectLink5()
		{
			if (MarkersApp.Instance == null)
				return;
			MarkersApp.Instance.OnButtonProjectLink();
		}
		
		[CommandMethod("CreateIssue5", CommandFlags.UsePickSet | CommandFlags.NoBlockEditor)]
		public void CreateIssue5()
		{
			if (MarkersApp.Instance == null)
				return;

			// SelectImplied reads the pickfirst selection; an empty result leaves a null Value,
			// which becomes a null marker_selection before the new-issue handler runs.
			var selection = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.SelectImplied();

			AutocadToBeldelin.Instance.marker_selection = selection.Value == null ? null : selection.Value.GetObjectIds();
			MarkersApp.Instance.OnButtonNewIssue();
		}
		
		[CommandMethod("SHOWISSUESTRACKER5", CommandFlags.Transparent)]
		public void SHOWISSUESTRACKER5()
		{
			if (MarkersApp.Instance == null)
				return;
			// The singleton's appMaster is cast with as, so the result is null when it is not an
			// AppCadMasterClient.
			DorviLin.AppCadMasterClient app_proxy = DorviLin.ServiceClient.Singleton.appMaster as DorviLin.AppCadMasterClient;
			app_proxy.CmdActivate();
		}
		
		[CommandMethod("NightSchedule5", CommandFlags.Transparent)]
		public void NightSchedule5()
		{
			if (MarkersApp.Instance == null)
				return;
			MarkersApp.Instance.OnButtonNight();
		}
	}
	class Logging
	{
		public static void InitializeTraceListener()
		{
			// Builds the trace listener and hands it to LogHelper under the "autocad" log name.
			SLogTraceListener tracer = new SLogTraceListener();
			LogHelper.InitializeLog("autocad", null, tracer);
		}
	}
}
