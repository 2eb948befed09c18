/*
 * Captures the triangles and surfaces that AutoCAD emits while an entity draws itself and stores
 * them in a Cmesh for export. EvvirelViewGeometry receives viewport drawing calls. It keeps mesh
 * and shell output, and polyline output when line export is on, and drops the other primitives. It
 * also expands a block table record entity by entity, handing each entity to a nested world draw,
 * the export scene or a viewport draw. EvvirelSubVEntityTraits writes the current material id and
 * resolved colour back into the geometry object, so traits set during a draw decide the
 * MaterialDesc of the primitives that follow. Model transforms go onto the mesh's own stack, or
 * onto the static TransformStack when there is no mesh, and EvvirelWorldDraw supplies fixed
 * settings for world drawing.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using amazon.lib;

#pragma warning disable CS0067,CS0169,CA2211,IDE0044

namespace Evvirel
{
    /// <summary>
    /// Every primitive it does not capture returns true and stores nothing, so only Mesh, Shell,
    /// the point-collection Polyline and Draw produce output, while the model-transform push and
    /// pop only change stack state.
    /// </summary>
    class EvvirelViewGeometry : ViewportGeometry
    {
        /// <summary>
        /// Written by EvvirelSubVEntityTraits.Material; each captured mesh, shell or polyline
        /// builds its MaterialDesc from this id, so it holds the last material assigned before that
        /// primitive was drawn.
        /// </summary>
        public ObjectId m_acad_current_matId = ObjectId.Null;

        /// <summary>
        /// Starts as the colour given at construction, but TrueColor on the traits object
        /// overwrites it while drawing, so primitives and nested draws pick up whatever colour was
        /// last resolved.
        /// </summary>
        public Autodesk.AutoCAD.Colors.Color blockRef_color = null;
        private Entity m_entity = null;
        /// <summary>
        /// Receives all captured geometry; when null, Mesh, Shell and Polyline store nothing and
        /// model transforms go to the shared TransformStack instead.
        /// </summary>
        private Cmesh m_mesh = null;
        private int m_entityId = 0;
        private ObjectId m_visualStyleId;
        /// <summary>
        /// When true, Draw returns at once without expanding block contents; the constructor starts
        /// it as false.
        /// </summary>
        private bool m_isBodyTriangulated = false;
        public EvvirelViewGeometry(Autodesk.AutoCAD.Colors.Color br_color, int entityId, Entity ent, Cmesh mesh = null)
        {
            m_entityId = entityId;
            m_isBodyTriangulated = false;
            m_mesh = mesh;
            blockRef_color = br_color;
            m_entity = ent;
        }

        public override bool DeviceContextPolygon(Point3dCollection points)
        {
            return true;
        }

        public override bool DeviceContextPolyline(Point3dCollection points)
        {
            return true;
        }

        public override bool DeviceContextRasterImage(Point3d origin, Vector3d u, Vector3d v, Matrix2d pixel, ObjectId entityId, ImageOrg imageOrg, int imageWidth, int imageHeight, short imageColorDepth, bool transparency, ImageSource source, Vector3d unRotated, ImageOrg originalImage, Matrix2d unRotatedPixel, int unRotatedImageWidth, int unRotatedImageHeight)
        {
            return true;
        }

        public override bool PolygonEye(Point3dCollection points)
        {
            return true;
        }

        public override bool PolylineEye(Point3dCollection points)
        {
            return true;
        }

        public override bool Circle(Point3d center, double radius, Vector3d normal)
        {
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
        /// Only block table records are expanded, and any other drawable returns true untouched.
        /// Each member is opened read-only through Export.m_transaction, which must be an open
        /// transaction for the whole call. The current colour, entity id and mesh go to every
        /// nested draw, so nested output ends up in the same mesh.
        /// </summary>
        public override bool Draw(Drawable value)
        {
            if (m_isBodyTriangulated == true)
            {
                return true;
            }

            BlockTableRecord br = value as BlockTableRecord;
            if (br == null) return true;


            List<Entity> faces = new List<Entity>();
            foreach (var id in br)
            {
                Entity ent = Export.m_transaction.GetObject(id, OpenMode.ForRead) as Entity;
                Log.Write("Entity VD: {0}, id: {1}", ent.GetType().ToString(), ent.Handle.Value.ToString());
                // A solid draws itself into a fresh world-draw wrapper that is given the same
                // mesh, so its shells and meshes are captured alongside this block's output.
                if (ent as Solid3d != null)
                {
                    ent.WorldDraw(new EvvirelWorldDraw(blockRef_color, m_entityId, ent, m_mesh));
                }
                else if (ent as Curve != null)
                {
                    // Curves are not drawn through callbacks; the scene exports them directly with
                    // the current colour and mesh.
                    Export.GetScene().ExportCurve(ent as Curve, m_entityId, blockRef_color, m_mesh);
                }
                else if (ent as Region != null)
                {
                    Export.GetScene().ExportRegion(ent as Region, m_entityId, blockRef_color, m_mesh);
                }
                else if (ent as Face != null)
                {
                    // Faces are only collected here and drawn after the loop.
                    faces.Add(ent);
                }
                else if (ent as BlockReference != null)
                {
                    // Hidden block references are skipped, and visible ones are drawn through
                    // world draw like solids.
                    if (ent.Visible)
                        ent.WorldDraw(new EvvirelWorldDraw(blockRef_color, m_entityId, ent, m_mesh));
                }
                else
                {
                    // Any other entity type goes through the viewport-draw path rather than world
                    // draw.
                    ent.ViewportDraw(new EvvirelViewportDraw(blockRef_color, m_entityId, ent, m_mesh));
                }
            }

            // Faces are drawn only after every other entity in the record has been handled, in the
            // order they were found.
            if (faces.Count > 0)
            {
                foreach (var face in faces)
                {
                    face.WorldDraw(new EvvirelWorldDraw(blockRef_color, m_entityId, face, m_mesh));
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
        /// Stores a rows by columns grid of points as one surface, so rows 2 and columns 3 give six
        /// points. The material is built from the entity, the current colour and the last material
        /// id, and it is added before the surface.
        /// </summary>
        public override bool Mesh(int rows, int columns, Point3dCollection points, EdgeData edgeData, FaceData faceData, VertexData vertexData, bool bAutoGenerateNormals)
        {
            MaterialDesc matdesc = new MaterialDesc(m_entity, blockRef_color, m_acad_current_matId);
            Log.Write("VD: OnMesh");
            if (m_mesh != null)
            {
                m_mesh.AddMaterial(matdesc);
                m_mesh.AddSurface(points, rows, columns, vertexData, m_entity, null);
            }
            return true;
        }

        /// <summary>
        /// Identity is reported in both directions because transforms are tracked on the push and
        /// pop stacks instead.
        /// </summary>
        public override Matrix3d ModelToWorldTransform => Matrix3d.Identity;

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

        public override bool Polygon(Point3dCollection points)
        {
            return true;
        }

        public override bool Polyline(Point3dCollection points, Vector3d normal, IntPtr subEntityMarker)
        {
            // Polylines are kept only when line export is switched on, and each is stored as a
            // surface. As in Mesh and Shell, nothing is stored when m_mesh is null.
            if (Export.exportArgs.export_params.lines && m_mesh != null)
            {
                MaterialDesc matdesc = new MaterialDesc(m_entity, blockRef_color, m_acad_current_matId);
                m_mesh.AddMaterial(matdesc);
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
        /// Pops from the same stack that PushModelTransform used. m_mesh is set only in the
        /// constructor, so pushes and pops on one instance always pair on one stack.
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
        /// A push by normal stores the plane-to-world matrix for that normal, so the matching pop
        /// removes the matrix added here.
        /// </summary>
        public override bool PushModelTransform(Vector3d normal)
        {
            return PushModelTransform(Matrix3d.PlaneToWorld(normal));
        }

        /// <summary>
        /// Each push needs a matching PopModelTransform. With no mesh, the matrix goes onto the
        /// static TransformStack rather than a per-mesh stack.
        /// </summary>
        public override bool PushModelTransform(Matrix3d matrix)
        {
            if (m_mesh != null)
                m_mesh.PushTransform(matrix);
            else
                TransformStack.PushTransform(matrix);
            return true;
        }

        /// <summary>
        /// Orientation, position and scale pushes return identity and touch no stack, so they leave
        /// captured coordinates unchanged.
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
        /// When the scene has an m_AE object, the shell is stored through the analysis-colour path
        /// and the material built above goes unused. Otherwise the material is added and the faces
        /// are stored as a surface. The face list follows AutoCAD's shell encoding, a vertex count
        /// and then that many indices, so 3,0,1,2 is one triangle.
        /// </summary>
        public override bool Shell(Point3dCollection points, IntegerCollection faces, EdgeData edgeData, FaceData faceData, VertexData vertexData, bool bAutoGenerateNormals)
        {
            MaterialDesc matdesc = new MaterialDesc(m_entity,blockRef_color, m_acad_current_matId);
            Log.Write("VD: OnShell");
            
            if (m_mesh != null)
            {
                if (Export.GetScene().m_AE != null)
                {
                    m_mesh.AddShellAsAnalicicsColors(points, faces, vertexData, m_entity, Export.GetScene().m_AE);
                }
                else
                {
                    m_mesh.AddMaterial(matdesc);
                    m_mesh.AddSurface(points, faces, vertexData, m_entity, null);
                }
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

        public override Matrix3d WorldToModelTransform => Matrix3d.Identity;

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
    /// Drawing context for viewport drawing. It reports the working database and states that the
    /// draw is not boundary-clipped, not for plotting and not PostScript output.
    /// </summary>
    public class EvvirelContextV : Context
    {
        public override Database Database => HostApplicationServices.WorkingDatabase;
        public override bool IsBoundaryClipping => false;
        public override bool IsPlotGeneration => false;
        public override bool IsPostScriptOut => false;
    }



    /// <summary>
    /// Traits for viewport drawing. Most properties store and return the value set, but Material
    /// and TrueColor pass their values on to m_geometry. Color, SelectionOnlyGeometry and
    /// VisualStyle read back fixed or constructor values instead of what was set.
    /// </summary>
    class EvvirelSubVEntityTraits : SubEntityTraits
    {

        private short color;
        private int drawFlags;
        private Fill fill;
        private FillType fillType;
        private ObjectId layerId;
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
        private ObjectId m_vsiualStyleId;
        public EvvirelViewGeometry m_geometry;
        /// <summary>
        /// Fallback colour for TrueColor when MaterialDesc cannot resolve a colour.
        /// </summary>
        private Color base_color;
        public EvvirelSubVEntityTraits(EvvirelViewGeometry geometry, Color br_color, ObjectId vsiualStyleId)
        {
            m_geometry = geometry;
            
            base_color = br_color;

            m_vsiualStyleId = vsiualStyleId;
        }

        /// <summary>
        /// Reads always return colour index 7, whatever was assigned; the assigned index is kept in
        /// the field but never returned.
        /// </summary>
        public override short Color
        {
            get => 7;
            set => color = value;
        }

        public override int DrawFlags
        {
            get => drawFlags;
            set => drawFlags = value;
        }

        public override Fill Fill
        {
            get => fill;
            set => fill = value;
        }

        public override FillType FillType
        {
            get => fillType;
            set => fillType = value;
        }

        public override ObjectId Layer
        {
            get => layerId;
            set => layerId = value;
        }

        public override ObjectId LineType
        {
            get => lineType;
            set => lineType = value;
        }

        public override double LineTypeScale
        {
            get => lineTypeScale;
            set => lineTypeScale = value;
        }

        public override LineWeight LineWeight
        {
            get => lineWeight;
            set => lineWeight = value;
        }

        public override Mapper Mapper
        {
            get => mapper;
            set => mapper = value;
        }

        /// <summary>
        /// The id is copied onto the geometry object, so the next mesh, shell or polyline captured
        /// uses this material.
        /// </summary>
        public override ObjectId Material
        {
            get => material;
            set
            {
                material = value;
                m_geometry.m_acad_current_matId = value;

                MaterialDesc matdesc = new MaterialDesc();
                matdesc.UpdateByExtendedMaterial(value);
            }
        }

        public override PlotStyleDescriptor PlotStyleDescriptor
        {
            get => plotStyleDescriptor;
            set => plotStyleDescriptor = value;
        }

        public override bool Sectionable
        {
            get => sectionable;
            set => sectionable = value;
        }

        /// <summary>
        /// Always reports true, whatever was assigned.
        /// </summary>
        public override bool SelectionOnlyGeometry
        {
            get => true;
            set => selectionOnlyGeometry = value;
        }

        public override void SetSelectionMarker(IntPtr mrkrId)
        {
            markerId = mrkrId;
        }

        public override ShadowFlags ShadowFlags
        {
            get => shadowFlags;
            set => shadowFlags = value;
        }

        public override double Thickness
        {
            get => thickness;
            set => thickness = value;
        }

        public override Transparency Transparency
        {
            get => transparency;
            set => transparency = value;
        }

        /// <summary>
        /// The colour is resolved when it is set, using the layer id last assigned to Layer, so a
        /// layer set after the colour does not change this result. If resolution gives null, the
        /// geometry's colour falls back to the constructor colour.
        /// </summary>
        public override EntityColor TrueColor
        {
            get => trueColor;
            set
            {
                trueColor = value;
                Color acadColor = MaterialDesc.GetTheRigthColor(trueColor, layerId);
                m_geometry.blockRef_color = acadColor == null ? base_color : acadColor;
            }
        }

        /// <summary>
        /// Returns the style id given at construction; assignments go to a separate field and do
        /// not change what is read.
        /// </summary>
        public override ObjectId VisualStyle
        {
            get => m_vsiualStyleId;
            set => visualStyle = value;
        }
    }


    /// <summary>
    /// World-draw wrapper that pairs an EvvirelWorldGeometry with a context and traits built for
    /// the same entity. The viewport geometry's Draw creates one for each solid, face and visible
    /// block reference it finds.
    /// </summary>
    internal class EvvirelWorldDraw : WorldDraw
    {
        private EvvirelWorldGeometry geometry;
        private Context context;
        private SubEntityTraits subEntityTraits;
        private Autodesk.AutoCAD.ApplicationServices.Document doc;
        private Database db;
        private Editor ed;
        /// <summary>
        /// Static, so shared by all instances; each new instance resets it to false.
        /// </summary>
        public static bool isSuccessExport = false;
        /// <summary>
        /// Reads the active document when constructed, so a document must be open in the editor.
        /// </summary>
        public EvvirelWorldDraw(Color br_color, int entityId, Entity ent, Cmesh mesh = null)
        {
            doc = Application.DocumentManager.MdiActiveDocument;
            db = doc.Database;
            ed = doc.Editor;

            geometry = new EvvirelWorldGeometry(br_color, entityId, ent, mesh);
            context = new EvvirelContext(ent);
            subEntityTraits = new EvvirelSubEntityTraits(geometry);
            isSuccessExport = false;
        }

        public override WorldGeometry Geometry
        {
            get { return geometry; }
        }

        public override Context Context
        {
            get { return context; }
        }


        /// <summary>
        /// Returns the same tolerance of 0.5 for every deviation type and point, which AutoCAD uses
        /// as the tessellation tolerance for curved geometry.
        /// </summary>
        public override double Deviation(DeviationType deviationType, Point3d pointOnCurve)
        {
            return 0.5;
        }

        public override bool IsDragging
        {
            get { return false; }
        }

        /// <summary>
        /// Ten isolines are requested whenever the entity asks.
        /// </summary>
        public override int NumberOfIsolines
        {
            get { return 10; }
        }

        /// <summary>
        /// Raw geometry is the same object as Geometry, so both routes end in the same capture.
        /// </summary>
        public override Geometry RawGeometry
        {
            get { return geometry; }
        }

        /// <summary>
        /// Never requests an abort, so entities always draw to completion.
        /// </summary>
        public override bool RegenAbort
        {
            get { return false; }
        }

        /// <summary>
        /// Reports a render-command regeneration for every draw.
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
}
