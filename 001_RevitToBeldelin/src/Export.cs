/*
 * Implements Revit's IExportContext callbacks so that walking a 3D view builds an export scene
 * held by DocumentStack. Revit calls Start and OnViewBegin first. It then calls nested
 * OnElementBegin, OnInstanceBegin and OnLinkBegin, with OnMaterial, OnFaceBegin, OnPolymesh and
 * OnRPC between them, each followed by its matching End call, and finally Finish. A stack of
 * ElementInfo entries mirrors that nesting: Begin handlers push, the geometry callbacks write into
 * the top entry's MeshData, and End handlers pop and pass the collected data to FinishElement,
 * which stores mesh, skin and node data in the current scene. Linked documents push their own
 * level onto DocumentStack. Progress and cancellation go through one static ProgressBar, and an
 * IOException is recorded and ends the export.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using amazon.lib;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ralveto.db;
using vim.Vimexp2;
using vimexp;
using Color = vim.Color;
using ElementId = Autodesk.Revit.DB.ElementId;
using Guid = vimexp.Guid;
using ViewDetailLevel = Autodesk.Revit.DB.ViewDetailLevel;
using Document = Autodesk.Revit.DB.Document;
using NodeData = vimexp.NodeData;

namespace RevitToBeldelin
{
    public class Export : IExportContext, IDisposable
    {
        /// <summary>
        /// Upper bound on the UV0 list of one accumulating mesh. OnPolymesh closes the current mesh
        /// before an append would push UV0 past it, counting six entries per incoming facet.
        /// </summary>
        private const int MaxUvCount = 134217728;
        /// <summary>
        /// Fixed culture for the finish timestamp, so the log text is the same whatever the
        /// machine's locale.
        /// </summary>
        private static CultureInfo CultureInfo { get; } = new CultureInfo("en-US");
        /// <summary>
        /// Built-in parameters given by raw numeric id that GetElementLevel tries, in this order,
        /// when an element has no LevelId. The first one that yields a valid ElementId wins, so
        /// reordering the list can change which level an element is filed under.
        /// </summary>
        static BuiltInParameter[] BinLevels { get; } = new[]
        {
            (BuiltInParameter)(-1002062)
          , (BuiltInParameter)(-1114000)
          , (BuiltInParameter)(-1001952)
          , (BuiltInParameter)(-1114001)
          , (BuiltInParameter)(-1001651)
          , (BuiltInParameter)(-1001383)
          , (BuiltInParameter)(-1140916)
          , (BuiltInParameter)(-1140709)
          , (BuiltInParameter)(-1114354)
          , (BuiltInParameter)(-1012801)
          , (BuiltInParameter)(-1008620)
          , (BuiltInParameter)(-1007235)
          , (BuiltInParameter)(-1007201)
          , (BuiltInParameter)(-1007200)
          , (BuiltInParameter)(-1002064)
          , (BuiltInParameter)(-1002063)
          , (BuiltInParameter)(-1001715)
          , (BuiltInParameter)(-1001708)
          , (BuiltInParameter)(-1001702)
          , (BuiltInParameter)(-1001365)
          , (BuiltInParameter)(-1001352)
          , (BuiltInParameter)(-1001351)
          , (BuiltInParameter)(-1001350)
        };
        /// <summary>
        /// Ids to export. An empty set means the whole view, and it is a hash set so SelectionTest
        /// can do its lookup per element quickly.
        /// </summary>
        readonly HashSet<ElementId> _selection;
        readonly vim.ExportArgs _exportArgs;
        private readonly Document _baseDocument;

        readonly vimexp.Project _project;
        /// <summary>
        /// Share of the progress range given to the 3D scene. OnElementBegin multiplies it by the
        /// fraction of elements processed so far.
        /// </summary>
        readonly float          _sceneProgressScale;
        /// <summary>
        /// Element filter text from the settings. When it is non-empty and does not start with "*",
        /// SelectionTest only passes elements whose id text appears in it, plus link instances.
        /// </summary>
        readonly string         _dbgObjFilter;

        /// <summary>
        /// Document and transform of the link that OnLinkBegin skipped because its scene already
        /// existed. OnLinkEnd matches against it so it does not pop a level that was never pushed.
        /// A null key means no link is being skipped.
        /// </summary>
        KeyValuePair<Document, Transform> _currentSkipLink;
        private ElementInfo.Flags _logFlags;

        /// <summary>
        /// Static so the static FinishElement2 can read it. The constructor sets it from the
        /// MirroredProp log flag.
        /// </summary>
        static        bool                AddMirroredProps { get; set; }
        /// <summary>
        /// Type of the last face handed to OnFaceBegin. It is only read for the polygon log line in
        /// OnPolymesh.
        /// </summary>
        private       Type                _faceType;
        /// <summary>
        /// Created once, in the first OnViewBegin, with references computed for the active view.
        /// OnElementBegin uses it to fetch geometry for the empty-object check.
        /// </summary>
        private       Options             _geomOption;
        /// <summary>
        /// Counters that are only written to the log in Finish.
        /// </summary>
        private       int                 _numPolymeshes;
        private       int                 _numMaterials;

        /// <summary>
        /// One entry per open element or instance callback. Geometry callbacks always write into
        /// the top entry, so every push needs exactly one pop in the matching End handler.
        /// </summary>
        private readonly Stack<ElementInfo>            _elementStack = new Stack<ElementInfo>();
        private readonly StringBuilder                 _logStringBuilder = new StringBuilder();
        private readonly HashSet<Type>                 _dbgElemTypes = new HashSet<Type>();

        /// <summary>
        /// Per-parameter hit counts from GetElementLevel, printed only by PrintElementLevelsStats.
        /// </summary>
        readonly Dictionary<BuiltInParameter, int> _binLevelsMap = BinLevels.ToDictionary(k => k, s => 0);

        /// <summary>
        /// Static and overwritten by each constructor, so the most recently constructed exporter's
        /// flags apply to all code that reads them.
        /// </summary>
        internal static TreeFlags TreeFlags { get; private set; }

        internal static bool WriteSubMeshAsNode => (TreeFlags & TreeFlags.WriteSubmeshAsNode) != 0;

        /// <summary>
        /// Holds the IOException that aborted the export, so code outside the callbacks can see why
        /// it stopped.
        /// </summary>
        internal static IOException IoException { get; private set; }

        private static bool ProcessGeomInst => ralveto.Utils.GlobalConfig.SettingsInstance.ProcessGeomInst;
        public ResultInfo ResultInfo { get; private set; }

        /// <summary>
        /// Static and shared by every exporter. SetProgress and GetProgressMsg accept null, but
        /// Start, Finish, IsCanceled and the callbacks use it directly.
        /// </summary>
        private static Evvirel.ProgressBar ProgressBar { get; set; }

        /// <summary>
        /// Captures the arguments, resets the static colour-override caches and units, and reads
        /// the tree flags, log flags, filter and mirrored-property switch from the global settings.
        /// It must run before Revit starts the export, because the static state it sets is read by
        /// every callback.
        /// </summary>
        public Export(vimexp.Project project, Document document, IEnumerable<ElementId> selection
                , vim.ExportArgs exportArgs, Evvirel.ProgressBar progressBar)
        {
            _exportArgs = exportArgs ?? throw new ArgumentNullException(nameof(exportArgs));
            ProgressBar = progressBar;
            _sceneProgressScale = project.progressSettings.tm_3d;
            var timings = System.Diagnostics.Stopwatch.StartNew();

            _baseDocument = document;
            _selection    = new HashSet<ElementId>(selection);
            _project      = project;

            // These override tables are static, so without clearing them a previous export's
            // entries would still be present. OnViewBegin recalculates overrides for the view.
            ColorOverrides.MaterialOverrides.Clear();
            ColorOverrides.MatCatOverrides.Clear();

            CommonUtils.ReinitUnits();

            _logFlags = (ElementInfo.Flags)ralveto.Utils.GlobalConfig.SettingsInstance.RevitLogFlags;
            // A null tree-flags setting falls back to the value 7.
            TreeFlags = (TreeFlags)(ralveto.Utils.GlobalConfig.SettingsInstance.RevitTreeFlags ?? 7);
            using (ralveto.Utils.LogStopwatch.New("", null, true, false, 10))
            {
                var revitFlags = ralveto.Utils.GlobalConfig.LogFlags;
                if (TreeFlags != 0) Log.Write($"treeFlags    : '{TreeFlags}'");
                if (_logFlags != 0) Log.Write($"revitlogFlags: '{_logFlags}'");
            }
            _dbgObjFilter = ralveto.Utils.GlobalConfig.SettingsInstance.RevitObjectsFilter;
            AddMirroredProps = (_logFlags & ElementInfo.Flags.MirroredProp) != 0;
        }

        /// <summary>
        /// Shows a status message and returns whether the user cancelled, so callbacks such as the
        /// SplitMesh progress delegate can stop. Without a progress bar it reports not cancelled.
        /// </summary>
        internal static bool SetProgress(string msg)
        {
            if (ProgressBar != null)
            {
                ProgressBar.SetInfo(msg);
                return ProgressBar.isCanceled;
            }

            return false;
        }

        internal static string GetProgressMsg() => 
            ProgressBar != null ? ProgressBar.GetInfo() : string.Empty;

        /// <summary>
        /// Only an IOException gets through. It is recorded, the progress bar is marked cancelled
        /// so later callbacks skip their work and Finish closes in cancelled mode, and then it is
        /// rethrown. Any other exception returns normally, so the caller's handler logs it and the
        /// export continues.
        /// </summary>
        private static void CheckIoException(Exception e)
        {
            if (e is IOException exception)
            {
                IoException = exception;
                if (ProgressBar != null) 
                    ProgressBar.isCanceled = true;
                throw e;
            }
        }
        
        public void Dispose()
        {
        }

        /// <summary>
        /// Clears the temporary texture folder before any geometry arrives and opens the progress
        /// bar. Returning true lets Revit go on with the export.
        /// </summary>
        public bool Start()
        {
            CommonUtils.RemoveTemTextureFolder();
            ProgressBar.Begin("Export 3D scene started...");
            return true;
        }

        /// <summary>
        /// Runs after the traversal. If grids were requested and the root scene has child scenes
        /// and grids but no content of its own, a placeholder object is created first. Then
        /// DocumentStack closes all scenes, passing the cancel state, and the outcome is kept in
        /// ResultInfo.
        /// </summary>
        public void Finish()
        {
            PrintNumMeshes();

            var scene = DocumentStack.GetCurrentScene();
            if (_exportArgs.export_params.grids && scene != null && scene.IsEmpty && scene.HasChildren()
                                                && scene.HasGrids)
            {
                Log.Write("grids exists, but no scene content, creating fake obj");
                CommonUtils.CreateFakeObject();
            }

            ResultInfo = DocumentStack.Close(ProgressBar.isCanceled);
            if (!ResultInfo.IsSucceeded) Log.WriteError($"DocumentStack.Close {ResultInfo}", null);

            Log.Write($"\nScene export finished: {DateTime.Now.ToString("F", CultureInfo)}");
        }

        public bool IsCanceled() => ProgressBar.isCanceled;

        /// <summary>
        /// Initialises DocumentStack for the base document and view and pushes the root scene with
        /// an identity transform, which OnViewEnd pops. It calculates colour overrides, where a
        /// failure is only logged, creates the geometry options once, and sets the element total
        /// that drives progress. It then exports rooms, areas and point clouds of the host document
        /// when they are requested.
        /// </summary>
        public RenderNodeAction OnViewBegin(ViewNode node)
        {
            DocumentStack.Init(_baseDocument, node.ViewId);

            CommonUtils.SearchingAdditionalTexturePaths();
            DocumentStack.PushWithHierarchyCreating(DocumentStack.GetCurrentDocument(), Transform.Identity);
            
            try
            {
                ColorOverrides.CalculateOverrides(node.ViewId);
            }
            catch (Exception ex)
            {
                Log.Write("CalculateOverrides ", ex);
            }

            if (_geomOption == null)
            {

                _geomOption                 = DocumentStack.GetCurrentDocument().Application.Create.NewGeometryOptions();
                if (_geomOption != null)
                {
                    _geomOption.ComputeReferences = true;
                    _geomOption.View              = DocumentStack.GetCurrentDocument().ActiveView;
                }
            }

            // With no selection, the total is every element the view collector returns for the
            // host document, plus the non-type, view-independent model-category elements of each
            // distinct linked document. Documents are deduplicated by GetDocId, so a document
            // linked twice is counted once.
            if (_selection.Count == 0)
            {
                var linked_elems = 0;
                var docs     = new HashSet<string>();
                CommonUtils.TraverseDocs(DocumentStack.GetCurrentDocument(), doc =>
                {
                    if (doc != DocumentStack.GetCurrentDocument())
                    {
                        try
                        {
                            var id = CommonUtils.GetDocId(doc);
                            if (docs.Contains(id)) return true;
                            docs.Add(id);

                            using (var collector = new FilteredElementCollector(doc)
                                .WhereElementIsNotElementType()
                                .WhereElementIsViewIndependent())
                            {
                                collector.Where(el => el.Category != null
                                                      && el.Category.CategoryType == CategoryType.Model);
                                linked_elems += collector.Count(el => el.Category != null
                                                                      && el.Category.CategoryType ==
                                                                      CategoryType.Model);
                            }
                        }
                        catch (Exception e)
                        {
                            Log.WriteError("OnViewBegin.traverseDocs", e);
                        }
                    }

                    // The callback returns true in every branch, including for the host document
                    // and for a linked document seen before.
                    return true;
                });

                using (var collector = new FilteredElementCollector(DocumentStack.GetCurrentDocument(), node.ViewId))
                    ProgressBar.m_elements_count = collector.ToElements().Count;

                ProgressBar.m_elements_count += linked_elems;
            }
            else ProgressBar.m_elements_count = _selection.Count;

            if (_exportArgs.export_params.rooms) Rooms.ExportRoomsFromCurrentDocument();
            if (_exportArgs.export_params.areas) Rooms.ExportAreasFromCurrentDocument();
            if (_exportArgs.export_params.point_cloud) 
                PointCloudUtils.Process(DocumentStack.GetCurrentDocument(), null);

            return RenderNodeAction.Proceed;
        }

        /// <summary>
        /// Exports levels, grids and phases for the root scene, then pops the level pushed in
        /// OnViewBegin. Errors are logged inside the try so the pop still happens.
        /// </summary>
        public void OnViewEnd(ElementId elementId)
        {
            try
            {
                ExportLevelsAndGrids();
                if (_exportArgs.export_params.phases)
                {
                    ProgressBar.Step(-1, "Export phases");
                    Phases.ExportPhases();
                }
            }
            catch (Exception e)
            {
                Log.WriteError("OnViewEnd ", e);
            }

            ProgressBar.Step(-1, "");
            DocumentStack.PopWithHierarchyCreating();
        }

        /// <summary>
        /// Decides whether an element is exported and opens its scene entries. Level, category,
        /// family and type are registered before StartElement creates the entity. An ElementInfo is
        /// pushed before any early return because OnElementEnd pops unconditionally. An entry whose
        /// Proceeded flag stays false is popped there without producing a node.
        /// </summary>
        public RenderNodeAction OnElementBegin(ElementId elementId)
        {
            try
            {
                var elemInfo = new ElementInfo(ElementInfo.Flags.Element, elementId);
                _elementStack.Push(elemInfo);

                if (!SelectionTest(elementId))
                    return RenderNodeAction.Skip;

                if (ProgressBar.isCanceled) return RenderNodeAction.Skip;

                var element = DocumentStack.GetCurrentDocument().GetElement(elementId);
                // A link instance returns Proceed so its linked content is traversed through
                // OnLinkBegin. It is not marked Proceeded, so the instance itself gets no node.
                if (element is RevitLinkInstance)
                {
                    var instance = element as RevitLinkInstance;
                    elemInfo.RevitLinkInstance = true;
                    Log.Write("OnElementBegin : RevitLinkInstance '{0}:{1}'", CommonUtils.GetLinkInstanceFileName(instance)
                            , CommonUtils.GetLinkInstanceNum(instance));
                    return RenderNodeAction.Proceed;
                }
                else
                {
                    var scene = DocumentStack.GetCurrentScene();

                    // Recorded so OnRPC can find the element that owns the RPC geometry.
                    scene.CurrentElementId = elementId;

                    if (element != null)
                    {
                        bool skipEmpty;
                        if (SkipElement(element)) return RenderNodeAction.Skip;
                        // With empty-object skipping on, geometry is fetched through _geomOption
                        // and checked by HasValidGeometry. Elements without usable geometry are
                        // counted in SkippedNoGeometry and skipped.
                        if ((skipEmpty = ralveto.Utils.GlobalConfig.SkipEmptyObjects()))
                        {
                            var geomElem = element.get_Geometry((_geomOption));
                            elemInfo.HasGeometry = HasValidGeometry(geomElem);
                            if (!elemInfo.HasGeometry && skipEmpty)
                            {
                                scene.RevitStats.SkippedNoGeometry++;
                                return RenderNodeAction.Skip;
                            }
                        }
                        if ((_logFlags & ElementInfo.Flags.Element) != 0)
                        {
                            Log.Write("OnElementBegin '{0}'[{1}]" ,element.Name, elementId );
                            Log.PushIndent();
                        }

                        // Example: with a scale of 0.8, element 50 of 200 gives Step(0.2). The
                        // result of Step becomes the cancel flag. The zero check avoids a division
                        // by zero when nothing was counted.
                        ProgressBar.m_current_element++;
                        if(ProgressBar.m_elements_count != 0)
                            ProgressBar.isCanceled =
                                ProgressBar.Step(
                                    _sceneProgressScale * ProgressBar.m_current_element /
                                    ProgressBar.m_elements_count
                                    , $"{element.Name}");

                        var elementLevelId = GetElementLevel(element);
                        var currentLevel   = scene.TryAddLevel(elementLevelId, elemInfo);

                        CategoryInfo currentCategory = null;
                        // The level is registered first so the category can sit under it. An
                        // element without a category clears the current category and is skipped,
                        // and this is logged only once.
                        if (element.Category != null)
                            currentCategory = scene.TryAddCategory(currentLevel, element.Category, elemInfo);
                        else
                        {
                            scene.ClearCurrentCategory();
                            Log.WriteOnce("OnElementBegin: skipped element with Category == null ({0} #{1})", element, elementId);
                            return RenderNodeAction.Skip;
                        }

                        // Type lookup has three branches. A FamilyInstance uses its symbol as the
                        // type and the family name as the general name. Any other Element subclass
                        // uses GetTypeId when it is valid and otherwise falls back to its own name
                        // as the type name. A plain Element uses its name and its category name.
                        Element     elementType = null;
                        ElementId   typeId      = null;
                        string      generalName = null, typeName = null;
                        if (element is FamilyInstance instance)
                        {
                            elementType = instance.Symbol;
                            typeId      = elementType.Id;
                            typeName    = elementType.Name;
                            generalName = instance.Symbol.FamilyName;
                        }
                        else if (element.GetType() != typeof(Element))
                        {
                            typeId = element.GetTypeId();
                            if (typeId != null
                                && typeId.IntegerValue != ElementId.InvalidElementId
                                                          .IntegerValue)
                            {
                                elementType = DocumentStack.GetCurrentDocument().GetElement(typeId);
                                typeName    = elementType.Name;
                            }
                            else typeName = element.Name;
                        }
                        else
                        {
                            generalName = element.Name;
                            typeName    = element.Category.Name;
                        }
                        // When a type was found, the family name returned by TryAddFamily replaces
                        // the general name, so it can become null if no family was added.
                        if (elementType != null)
                        {
                            var family = scene.TryAddFamily(elementType, currentCategory, elemInfo);
                            generalName = family?.Name;
                            scene.TryAddType(typeId, typeName, family, elemInfo);
                        }
                        else Log.WriteOnce("element w/o typeId ({0})", element.GetType());

                        // StartElement reports whether the instance already exists and outputs the
                        // entity id that OnElementEnd stores parameters against.
                        elemInfo.InstanceExists = scene.StartElement(element, false, generalName, typeName, null
                            , elemInfo.Path, elementType, out elemInfo.entityId);
                    }

                    else if ((_logFlags & ElementInfo.Flags.Element) != 0)
                        Log.Write("OnElementBegin element is null [{0}]", elementId);
                    // This is reached both for elements that passed every check and for ids whose
                    // element is null, so OnElementEnd finishes both.
                    elemInfo.Proceeded = true;
                }

            }
            catch (Exception e)
            {
                // Errors are logged, IOExceptions are rethrown through CheckIoException, and
                // anything else skips only this element.
                Log.WriteError("OnElementBegin ", e);
                CheckIoException(e);
                return RenderNodeAction.Skip;
            }

            return RenderNodeAction.Proceed;
        }

        /// <summary>
        /// Returns the element's LevelId when it is valid. Otherwise it walks BinLevels in order,
        /// counting each parameter the element has. It takes the value of a parameter stored as an
        /// ElementId and stops at the first valid one. If nothing matches, InvalidElementId is
        /// returned.
        /// </summary>
        private Autodesk.Revit.DB.ElementId GetElementLevel(Autodesk.Revit.DB.Element element)
        {
            Autodesk.Revit.DB.ElementId levelId = element.LevelId;
            if (levelId == Autodesk.Revit.DB.ElementId.InvalidElementId)
            {
                Parameter levelParam2 = null;
                foreach (BuiltInParameter par in BinLevels)
                {
                    if ((levelParam2 = element.get_Parameter(par)) != null)
                    {
                        _binLevelsMap[par]++;
                        
                        if (levelParam2 == null)
                        {
                            var level = element.LookupParameter("Level");
                            if(level != null) 
                                Log.WriteOnce("levelParam2 != null");
                        }
                        if (levelParam2 != null && StorageType.ElementId == levelParam2.StorageType)
                            levelId = levelParam2.AsElementId();
                        if (levelId != Autodesk.Revit.DB.ElementId.InvalidElementId) break;
                    }
                }
            }
            return levelId;
        }

        /// <summary>
        /// Null or empty geometry is invalid. When lines are exported, any non-empty geometry
        /// counts. Otherwise curves are ignored and solids count only if they have faces, while any
        /// other object, such as an instance or mesh, counts at once. Example: one curve plus one
        /// faceless solid gives false.
        /// </summary>
        private bool HasValidGeometry(GeometryElement geom)
        {
            if (geom == null || geom.Count() == 0) return false;
            
            if (_exportArgs.export_params.lines) return true;

            foreach (var geomObj in geom)
            {
                if (geomObj is Autodesk.Revit.DB.Curve)
                    continue;
                if (geomObj is Autodesk.Revit.DB.Solid solid)
                {
                    if (solid.Faces.IsEmpty) continue;
                    return true;
                }
                else return true;
            }
            return false;
        }

        /// <summary>
        /// Builds level and grid collections only when they are requested. Scene.Add is called
        /// either way, with null for a kind that was not requested.
        /// </summary>
        private void ExportLevelsAndGrids()
        {
            var scene = DocumentStack.GetCurrentScene();
            vim.LevelDefCollection levels = null;
            vim.GridDefCollection grids   = null;

            if (_exportArgs.export_params.levels)
            {
                ProgressBar.Step(-1, "Export levels");
                levels = new vim.LevelDefCollection
                {
                    levels = Levels.GetFromCurrentScene()
                };
            }
            if (_exportArgs.export_params.grids)
            {
                ProgressBar.Step(-1, "Export grids");
                grids = new vim.GridDefCollection
                {
                    grids = Grids.GetFromScene(scene)
                };
            }
            scene.Add(null, levels, grids);
        }

        /// <summary>
        /// Pops the entry pushed by OnElementBegin and, for entries that were processed, writes the
        /// node type, id, IFC GUID and discipline, then finishes the mesh. Skipped entries still
        /// save their hierarchy nodes. Logging runs in finally, so the closing log line and indent
        /// pop happen even after an error.
        /// </summary>
        public void OnElementEnd(ElementId elementId)
        {
            var hasMesh   = false;
            var printInfo = false;
            ElementInfo elemInfo = null;
            Transform elemTransform = null;
            try
            {
                elemInfo = _elementStack.Pop();
                var scene = DocumentStack.GetCurrentScene();
                if (!elemInfo.Proceeded)
                {
                    elemInfo.SaveHierNodes(scene);
                    return;
                }

                printInfo = true;

                // Starts from the static element transform. CheckInstanceMesh may replace it
                // through ref when it finds reusable instance mesh data.
                elemTransform = ElementInfo.ElementTransform;
                var instMeshData = scene.CheckInstanceMesh(elemInfo, elementId, ref elemTransform);

                HierarchyNodeType nodeType;
                // The node is an Instance when instance mesh data was found or child instances
                // were counted in OnInstanceEnd. Otherwise it is Composite when it has composite
                // surfaces or an RPC, and Element in all other cases.
                if (instMeshData != null || elemInfo.InstancesCount > 0)
                    nodeType = HierarchyNodeType.Instance;
                else
                    nodeType = (elemInfo.IsComposite || elemInfo.HasRpc)
                        ? HierarchyNodeType.Composite
                        : HierarchyNodeType.Element;

                // The category id recorded on the entry is cast to a BuiltInCategory to look up
                // the discipline.
                var disc = Discipline.FromBuiltInCategory((BuiltInCategory)elemInfo.nodes_category.elementId);
                scene.EntityStorage.StoreEvvirelParams(elemInfo.entityId, nodeType, elementId.ToString()
                    , CommonUtils.GetIfcGuid(elementId), null
                    , (int)disc);

                hasMesh = FinishElement(elementId, instMeshData, elemInfo, elemTransform).MeshId != null;
                elemInfo.SaveHierNodes(scene);
            }
            catch (Exception e)
            {
                Log.WriteError("OnElementEnd ", e);
                CheckIoException(e);
            }
            finally
            {
                DocumentStack.GetCurrentScene();
                if (printInfo &&  ((_logFlags & ElementInfo.Flags.Element) != 0) ) 
                {
                    var eName = DocumentStack.GetCurrentDocument().GetElement(elementId).Name;
                    
                        if (eName != null)
                        {
                            Log.PopIndent();
                            _logStringBuilder.Clear();
                            _logStringBuilder.AppendFormat("OnElementEnd   '{0}'[{1}] {2}", eName, elementId,
                                hasMesh ? "Mesh" : "");
                            if (elemInfo != null && elemTransform != null)
                            {
                                elemTransform.OfVector(new XYZ(1, 0, 0));
                                _logStringBuilder.Append($" [{elemTransform.Origin}, dir:{elemTransform.BasisX}]");
                            }
                            Log.Write(_logStringBuilder.ToString());
                        }
                }
            }
        }

        /// <summary>
        /// Opens an entry for a family instance or geometry instance inside the current element or
        /// instance, using the top of the stack as parent. A nested instance under another instance
        /// only starts a node instance, unless DbgNoMeshHier is set. Any other instance starts its
        /// own entity, labelled "Instance" under an element and "Geometry" otherwise.
        /// </summary>
        public RenderNodeAction OnInstanceBegin(InstanceNode node)
        {
            try
            {
                var symbolId = node.GetSymbolId();
                if ((_logFlags & ElementInfo.Flags.Instance) != 0)
                {
                    Log.Write($"Instance {symbolId} {{");
                    Log.PushIndent();
                }
                

                var scene      = DocumentStack.GetCurrentScene();
                var symb       = DocumentStack.GetCurrentDocument().GetElement(symbolId);
                var parentInfo = _elementStack.Peek();
                var geomInfo   = new ElementInfo(ElementInfo.Flags.Instance, symbolId, parentInfo);
                _elementStack.Push(geomInfo);

                if (parentInfo.info == ElementInfo.Flags.Instance && ((TreeFlags & TreeFlags.DbgNoMeshHier) == 0))
                {
                    geomInfo.InstanceExists = scene.StartNodeInstance(symb, false, out geomInfo.nodeInstanceId);
                    geomInfo.parentEntityId = parentInfo.currentEntityId;
                }
                else
                {
                    var type = parentInfo.info == ElementInfo.Flags.Element ? "Instance" : "Geometry";
                    string generalName = null;
                    // The family name is used unless it is empty, or unless
                    // UseElementNameForInstance is set and the symbol has a name, in which case
                    // the symbol name is used.
                    if (symb is ElementType elementType)
                    {
                        generalName = elementType.FamilyName;
                        if (string.IsNullOrEmpty(generalName) 
                            || !string.IsNullOrEmpty(symb.Name) 
                            && (TreeFlags & TreeFlags.UseElementNameForInstance) != 0)
                            generalName = symb.Name;
                    }
                    geomInfo.InstanceExists = scene.StartElement(symb, false, generalName, type, null
                        , null, out geomInfo.entityId);
                    if ((TreeFlags & TreeFlags.DbgNoMeshHier) == 0)
                        scene.StartNodeInstance(symb, false, out geomInfo.nodeInstanceId);
                }

                // Kept so OnInstanceEnd and FinishElement can place the instance.
                geomInfo.InstanceTransform = node.GetTransform();
                geomInfo.Proceeded = true;
            }
            catch (Exception e)
            {
                // CheckIoException comes first here, so an IOException is rethrown before it can
                // be logged by this handler.
                CheckIoException(e);
                Log.WriteError("OnInstanceBegin ", e);
                return RenderNodeAction.Skip;
            }

            return RenderNodeAction.Proceed;
        }

        /// <summary>
        /// Pops the instance entry, updates the parent element's instance bookkeeping, stores the
        /// entity parameters and finishes the instance mesh with or without its transform. The mesh
        /// is then released.
        /// </summary>
        public void OnInstanceEnd(InstanceNode node)
        {
            var hasMesh = false;
            var addTransform = false;
            try
            {
                var geomInfo = _elementStack.Pop();
                if (!geomInfo.Proceeded)
                {
                    return;
                }

                var scene = DocumentStack.GetCurrentScene();
                var symbolId = node.GetSymbolId();

                var parentInfo = _elementStack.Peek();
                // For an element parent, instances are counted and the last transform is kept.
                // NoMeshInstanceId alternates with each meshless instance: the first sets it to
                // the symbol, the second clears it, the third sets it again.
                if (parentInfo.info == ElementInfo.Flags.Element)
                {
                    parentInfo.InstancesCount += 1;
                    parentInfo.InstanceTransform = node.GetTransform();
                    if (geomInfo.MeshData.mesh == null)
                    {
                        if (parentInfo.NoMeshInstanceId == null)
                        {
                            parentInfo.NoMeshInstanceId = symbolId;
                        }
                        else parentInfo.NoMeshInstanceId = null;
                    }
                }

                hasMesh = geomInfo.MeshData.mesh != null;

                // The transform goes on the instance node unless StoreInstancePosToElem is set. In
                // that case only instances nested inside instances keep theirs, and top-level
                // positions stay on the parent via InstanceTransform.
                addTransform = ((TreeFlags & TreeFlags.StoreInstancePosToElem) == 0 ||
                                parentInfo.info == ElementInfo.Flags.Instance);
                var nodeType = geomInfo.IsComposite || geomInfo.HasRpc ? HierarchyNodeType.Composite : HierarchyNodeType.Element;
                scene.EntityStorage.StoreEvvirelParams(geomInfo.entityId, nodeType
                    , symbolId.ToString(), CommonUtils.GetIfcGuid(symbolId), geomInfo.Path, 0);

                FinishElement(symbolId, null, geomInfo, addTransform ? node.GetTransform() : null);

                geomInfo.MeshData.mesh = null;
            }
            catch (Exception e)
            {
                Log.WriteError("OnInstanceEnd ", e);
                CheckIoException(e);
            }
            finally
            {
                if ((_logFlags & ElementInfo.Flags.Instance) != 0)
                {
                    Log.PopIndent();
                    Log.Write("}}  {0} {1} {2}", node.GetSymbolId(), hasMesh ? "mesh" : "", 
                        addTransform ? node.GetTransform().Origin : null);
                }
            }
        }

        /// <summary>
        /// Lights produce no output.
        /// </summary>
        public void OnLight(LightNode node)
        {
        }

        /// <summary>
        /// Pushes a scene level for the linked document. When DocumentStack refuses because that
        /// scene already exists, the link is remembered in _currentSkipLink and skipped. Rooms,
        /// areas, phases, levels, grids and point clouds are exported once per linked scene,
        /// guarded by LinkBegun, with point clouds placed by the link transform.
        /// </summary>
        public RenderNodeAction OnLinkBegin(LinkNode node)
        {
            try
            {
                if (!DocumentStack.PushWithHierarchyCreating(node.GetDocument(), node.GetTransform()))
                {
                    _currentSkipLink = new KeyValuePair<Document, Transform>(node.GetDocument(), node.GetTransform());
                    Log.Write("OnLinkBegin : skip existing scene [{0}]", CommonUtils.GetDocName(node.GetDocument()));
                    return RenderNodeAction.Skip;
                }

                if (!DocumentStack.GetCurrentScene().LinkBegun)
                {
                    DocumentStack.GetCurrentScene().LinkBegun = true;
                    if (_exportArgs.export_params.rooms) Rooms.ExportRoomsFromCurrentDocument();
                    if (_exportArgs.export_params.areas) Rooms.ExportAreasFromCurrentDocument();
                    if (_exportArgs.export_params.phases) Phases.ExportPhases();
                    ExportLevelsAndGrids();
                    if (_exportArgs.export_params.point_cloud) 
                        PointCloudUtils.Process(DocumentStack.GetCurrentDocument(), node.GetTransform());
                }

                return RenderNodeAction.Proceed;
            }
            catch (Exception e)
            {
                Log.WriteError("OnLinkBegin ", e);
                CheckIoException(e);
                return RenderNodeAction.Skip;
            }
        }

        /// <summary>
        /// A link matching the skipped one by document name and nearly equal transform pushed
        /// nothing, so the marker is cleared and no pop happens. Only one skipped link is
        /// remembered at a time.
        /// </summary>
        public void OnLinkEnd(LinkNode node)
        {
            try
            {
                if ((_currentSkipLink.Key != null) && (CommonUtils.GetDocName(_currentSkipLink.Key) == CommonUtils.GetDocName(node.GetDocument())) && 
                    node.GetTransform().AlmostEqual(_currentSkipLink.Value))
                {
                    _currentSkipLink = new KeyValuePair<Document, Transform>();
                    return;
                }
                DocumentStack.PopWithHierarchyCreating();
            }
            catch (Exception e)
            {
                Log.WriteError("OnLinkEnd ", e);
                CheckIoException(e);
            }
        }

        /// <summary>
        /// Sets the material that following polymeshes and faces use. When render appearance is
        /// off, a colour override for the document takes priority and is added to the scene.
        /// Otherwise, or when there is no override, the material is built from the node. The
        /// counter is incremented even when this fails.
        /// </summary>
        public void OnMaterial(MaterialNode node)
        {
            try
            {
                MaterialDesc material = null;
                if (!_exportArgs.export_params.render_appearance)
                    material = ColorOverrides.TryFindOverrides(DocumentStack.GetCurrentDocument());
                if (material == null) 
                    material = new MaterialDesc(node, _exportArgs.export_params.render_appearance);
                else DocumentStack.GetCurrentScene().Add(material);
                var meshData = _elementStack.Peek().MeshData;
                meshData.CurrentMaterialId   = material.Id;
                meshData.CurrentMaterialName = material.data.name;
            }
            catch (Exception e)
            {
                Log.WriteError("OnMaterial ", e);
                CheckIoException(e);
            }

            _numMaterials++;
        }
        
        /// <summary>
        /// Appends a tessellated surface to the top entry's mesh, closing and registering meshes
        /// that would grow too large. Very large nodes go through SplitMesh. Time spent is added to
        /// the scene's mesh timing in finally, so it is counted even on early return or error.
        /// Errors are logged but not passed to CheckIoException.
        /// </summary>
        public void OnPolymesh(PolymeshTopology node)
        {
            _numPolymeshes++;
            var sw           = DocumentStack.GetCurrentScene().stats._sw.ElapsedMilliseconds;
            try
            {
                var meshData    = _elementStack.Peek().MeshData;

                // Closes a mesh under a lock on the current scene and counts it as an extra mesh.
                // The first registered id becomes the entry's meshId.
                void AddMesh(vMesh m)
                {
                    lock (DocumentStack.GetCurrentScene())
                    {
                        if (m.Close())
                        {
                            meshData.numExtraMeshes++;
                            if (meshData.meshId < 0)
                                meshData.meshId = DocumentStack.GetCurrentScene().GetMeshId(m);
                        }
                    }
                }

                var currentMesh = meshData.Mesh;
                if ((_logFlags & ElementInfo.Flags.Polygon) != 0)
                {
                    var mat = 0;
                    DocumentStack.GetCurrentScene().GetMaterialId(meshData.CurrentMaterialId, out mat);
                    Log.Write($"OnPolymesh : {_faceType?.Name} mat:{mat}");
                }

                // Nodes with more than 1,000,000 points or more facets than
                // MeshComponent.MaxFacesPerMesh are split into parts passed to AddMesh. Any mesh
                // still pending afterwards is closed as well.
                if (node.NumberOfPoints > 1000000	|| node.NumberOfFacets > MeshComponent.MaxFacesPerMesh)
                {
                    meshData.SplitMesh<MeshComponent>(node.NumberOfFacets, new ExportMeshSource
                        {
                            Node = node, CurrentMaterialId = meshData.CurrentMaterialId
                        }
                        , _exportArgs.export_params.render_appearance, AddMesh, msg => SetProgress(msg));
                    if (meshData.mesh != null)
                    {
                        AddMesh(meshData.Mesh);
                        meshData.mesh = null;
                    }
                }
                else
                {
                    if (currentMesh != null)
                    {
                        // Three indexes and six UV entries are counted per facet. Example: with
                        // 134,217,000 UVs already present, 200 more facets add 1,200 and pass
                        // MaxUvCount, so the current mesh is closed and a new one is started.
                        if (currentMesh.Indexes.Count + node.NumberOfFacets * 3 > MeshComponent.MaxFacesPerMesh *  3 ||
                            currentMesh.UV0.Count + node.NumberOfFacets * 6 > MaxUvCount)
                        {
                            Log.WriteOnce("closing big mesh");
                            AddMesh(currentMesh);
                            meshData.mesh = null;
                        }
                    }

                    if (meshData.Mesh == null || meshData.Mesh.IsClosed)
                    {
                        meshData.Mesh = meshData.CreateMesh<MeshComponent>();
                    }

                    if (!meshData.AddSurface(node, _exportArgs.export_params.render_appearance))
                        return;
                    // After the surface is added, a pending decal with four entries and a texture
                    // id adds a material for that texture and resets the decal state.
                    if (DocumentStack.GetCurrentScene().CurrentDecal.Count == 4)
                    {
                        if (!DocumentStack.GetCurrentScene().CurrentDecalTextureId.IsEmpty())
                        {
                            var mat = new MaterialDesc(DocumentStack.GetCurrentScene().CurrentDecalTextureId);
                            _elementStack.Peek().MeshData.AddMaterial(mat.Id);
                            DocumentStack.GetCurrentScene().CurrentDecalTextureId = Guid.Empty;
                            DocumentStack.GetCurrentScene().CurrentDecal.Clear();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteError("OnPolymesh ", e);
            }
            finally
            {
                DocumentStack.GetCurrentScene().stats.timings.meshes +=
                    DocumentStack.GetCurrentScene().stats._sw.ElapsedMilliseconds - sw;
            }
        }

        /// <summary>
        /// Unless DontUseAnalytic is set, a cylindrical face is added to the mesh as an analytic
        /// surface, and Skip is returned so no polymesh is produced for it. Faces with a textured
        /// material are left to tessellation when render appearance is on. Every other face records
        /// its type and proceeds.
        /// </summary>
        public RenderNodeAction OnFaceBegin(FaceNode node)
        {
            
            var face = node.GetFace();
            if (((TreeFlags & TreeFlags.DontUseAnalytic) == 0)
                && face is CylindricalFace cylFace)
            {
                var meshData = _elementStack.Peek().MeshData;
                if (meshData.Mesh == null) meshData.Mesh = meshData.CreateMesh<MeshComponent>();
                var hasTexture = false;
                if (_exportArgs.export_params.render_appearance)
                {
                    var matId = meshData.CurrentMaterialId;
                    if (DocumentStack.GetCurrentScene().IsMaterialTextured(matId))
                    {
                        DocumentStack.GetCurrentScene().RevitStats.CylindricalStats.SkippedHasTexture++;
                        hasTexture = true;
                    }
                }
                if (!hasTexture && meshData.Mesh.AddSurface(cylFace, out var numIndexes))
                {
                    meshData.AddCurrentMaterial();
                    if ((_logFlags & ElementInfo.Flags.Polygon) != 0)
                        Log.Write(
                            $"OnFaceBegin : {face.GetType().Name} {numIndexes}");
                    return RenderNodeAction.Skip;
                }
            }

            _faceType = face.GetType();
            return RenderNodeAction.Proceed;
        }

        public void OnFaceEnd(FaceNode node)
        {
        }

        /// <summary>
        /// Builds an RPC object for the element recorded in OnElementBegin, using a string
        /// parameter of its family symbol read by raw id. Success sets HasRpc on the top entry,
        /// which makes OnElementEnd or OnInstanceEnd mark the node Composite. The time spent is
        /// added to the RPC timing.
        /// </summary>
        public void OnRPC(RPCNode node)
        {
            if (ralveto.Utils.GlobalConfig.HasLogFlags(ralveto.Utils.GlobalConfig.LogFlag.Skip_RVT_RPC)) return;
            var scene    = DocumentStack.GetCurrentScene();
            var timeMark = scene.stats._sw.ElapsedMilliseconds;
            if ((_logFlags & ElementInfo.Flags.RPC) != 0)
                Log.Write("OnRPC");
            var doc = DocumentStack.GetCurrentDocument();
            try
            {
                var famInstance = doc.GetElement(scene.CurrentElementId) as FamilyInstance;
                var elemInfo    = famInstance?.Symbol.get_Parameter((BuiltInParameter)(-1005195));
                var elementInfo = new ElementInfo(ElementInfo.Flags.Element, scene.CurrentElementId);
                var ok          = elemInfo != null && Archvision.CreateRpc(scene, elementInfo, node, elemInfo.AsString());
                if(!ok)
                {
                    Log.Warning("RPC " + node.NodeName + " for scene " + scene.SceneName + " wasn't created");
                }
                _elementStack.Peek().HasRpc = ok;
            }
            catch (Exception e)
            {
                Log.WriteError("OnRPC", e);
                CheckIoException(e);
            }
            scene.stats.timings.rpc += scene.stats._sw.ElapsedMilliseconds - timeMark;
        }

        /// <summary>
        /// Returns the UI selection extended with every non-type element id of each selected link's
        /// loaded document and the subcomponent ids of selected family instances. The extra ids are
        /// collected first and appended after the loop, so the collection being enumerated is not
        /// modified. An empty selection is returned unchanged.
        /// </summary>
        public static IEnumerable<ElementId> GetSelection(Document document, UIDocument uiDocument)
        {
            var result = uiDocument.Selection.GetElementIds();
            if (result.Count > 0)
            {
                Log.Write("=== export selected ({0} items)", result.Count);
                List<ElementId> childIds  = new List<ElementId>();
                List<ElementId> subIds = new List<ElementId>();
                foreach (var id in result)
                {
                    var element = document.GetElement(id);
                    if (element == null) continue;
                    if (element is RevitLinkInstance inst && inst.GetLinkDocument() != null)
                    {
                        var collector = new FilteredElementCollector(inst.GetLinkDocument())
                            .WhereElementIsNotElementType();
                        childIds.AddRange(collector.ToElementIds());
                    }
                    else if (element is FamilyInstance instance)
                    {
                        var ids = instance.GetSubComponentIds();
                        if (ids != null) subIds.AddRange(ids);
                    }

                }
                foreach (var elemId in childIds)
                {
                    result.Add(elemId);
                }
                foreach (var elemId in subIds)
                {
                    result.Add(elemId);
                }
            }

            return result;
        }

        /// <summary>
        /// For a composite entry, each surface source from its MeshData becomes a child node named
        /// after its material with the label "Solid" and is finished with element id 0. The parent
        /// is then finished without the passed mesh data. elemInfo must be non-null despite its
        /// default.
        /// </summary>
        internal static MeshInfo FinishElement(ElementId elementId, 
            RevitMeshData meshData = null, ElementInfo elemInfo = null, 
            Transform transform = null, MeshInfo meshInfo = null)
        {
            if (elemInfo.IsComposite)
            {
                meshData = elemInfo.MeshData;
                var scene = DocumentStack.GetCurrentScene();
                foreach (var currentMeshData in meshData.ProcessSurfaceSources())
                {
                    var currentElemInfo = new ElementInfo(ElementInfo.Flags.Element, null, 
                        elemInfo, currentMeshData.CurrentMaterialName);
                    scene.StartNode(currentMeshData.CurrentMaterialName, "Solid", null
                        , currentElemInfo.Path, out currentElemInfo.entityId, 0
                        , HierarchyNodeType.Element);
                    FinishElement2(new ElementId(0), currentMeshData, currentElemInfo);
                }
                return FinishElement2(elementId, transform: transform, elemInfo: elemInfo); 
            }
            return FinishElement2(elementId, meshData, elemInfo, transform, meshInfo); 
        }
        
        /// <summary>
        /// Closes the open node instance and entity, then builds the node data. Mesh data comes
        /// from a mesh already closed during the traversal, from the open mesh, or from the given
        /// MeshInfo. The node is added unless empty objects are skipped and there is neither mesh
        /// nor transform.
        /// </summary>
        private static MeshInfo FinishElement2(ElementId elementId, 
            RevitMeshData meshData = null, ElementInfo elemInfo = null, 
            Transform transform = null, MeshInfo meshInfo = null)
        {
            var r            = false;

            var scene = DocumentStack.GetCurrentScene();
            if (elemInfo.nodeInstanceId >= 0)
            {
                scene.DoneNodeInstance();
            }
            if (elemInfo.entityId > 0)
                scene.DoneEntity(elemInfo.currentNodeId);
            
            var nodeData     = new NodeData
            {
                transform = CommonUtils.GetTransform(transform)
            };
            var haveMiscData = meshData != null || meshInfo != null;
            // A mirrored transform marks the entity once. MirroredEntityIds prevents adding the
            // attribute twice when several nodes share an entity.
            if (transform != null && transform.HasReflection && AddMirroredProps)
            {
                var mirroredEntityId = elemInfo.entityId;
                if (mirroredEntityId <= 0)
                    mirroredEntityId = elemInfo.currentEntityId;
                if(!scene.MirroredEntityIds.Contains(mirroredEntityId))
                {
                    scene.MirroredEntityIds.Add(mirroredEntityId);
                    scene.EntityStorage.AddAttribute(mirroredEntityId, EntityAttributes.EvvirelMirroredObjectAttrib, 1);
                }
            }
            if(meshData == null) meshData = elemInfo.MeshData;

            // Meshes closed earlier, for example by OnPolymesh splitting, are referenced by the
            // stored meshId. The vertex offset moves into geometryTransform only when its squared
            // length exceeds 0.0001, that is, a length above 0.01.
            if (meshData.mesh == null && meshData.MeshesCount > 0 && !meshData.IsComposite)
            {
                if (meshInfo != null)
                    Log.WarningOnce(1, "meshInfo != null");
                scene.StoreSkinData(meshData.skinMaterials, out var skinId);
                if (meshData.vOffset != null)
                {
                    if (meshData.vOffset.Value.LenghtSquared > 0.0001)
                    {
                        nodeData.geometryTransform = CommonUtils.GetTransform(transform, meshData.vOffset.Value);
                    }
                }
                nodeData.meshId    = meshData.meshId;
                nodeData.skinId    = skinId;
                nodeData.meshCount = meshData.MeshesCount;
                r                  = true;
            }

            if (meshData.mesh != null || meshInfo != null)
            {
                // Passed-in mesh data or MeshInfo is used as is. Only the entry's own mesh is
                // closed here, and a failed close stores nothing.
                if (haveMiscData || meshData.mesh.Close(ralveto.Utils.GlobalConfig.IsRevitCheckInstances()))
                {
                    r = true;
                    if (meshData.mesh != null)
                    {
                        if (meshData.mesh.vOffset.LenghtSquared > 0.0001)
                        {
                            nodeData.transform = CommonUtils.GetTransform(transform, meshData.mesh.vOffset);
                        }

                        meshData.CheckMats();
                        scene.StoreMeshData(meshData, out var meshId, out var skinId);
                        nodeData.meshId    = meshData.meshId < 0 ? meshId : meshData.meshId;
                        nodeData.skinId    = skinId;
                        nodeData.meshCount = meshData.MeshesCount;
                    }
                    else
                    {
                        nodeData.meshId    = meshInfo.MeshId;
                        nodeData.skinId    = meshInfo.SkinId;
                        nodeData.meshCount = meshInfo.MeshCount;
                    }
                }

                // When the mesh came from the entry itself, it is released after storing so a
                // later finish cannot store it again.
                if (!haveMiscData) meshData.mesh = null;
            }

            if (!ralveto.Utils.GlobalConfig.SkipEmptyObjects() || r || transform != null)
            {
                // Only element entries pass their Revit id; instance entries pass 0. An entity id
                // of 0 or below falls back to the current entity.
                int intId = elemInfo.info == ElementInfo.Flags.Element ? elementId.IntegerValue : 0;
                var entityId = elemInfo.entityId;
                if (entityId <= 0)
                    entityId = elemInfo.currentEntityId;
                scene.AddNodeData(intId, entityId, nodeData, elemInfo.nodeInstanceId);
            }

            return new MeshInfo{MeshId = nodeData.meshId, SkinId = nodeData.skinId, MeshCount = nodeData.meshCount};
        }

        /// <summary>
        /// Elements in either of two categories, given by raw id, are always skipped.
        /// </summary>
        private static bool SkipElement(Autodesk.Revit.DB.Element element)
        {
            return element.Category != null 
                   && (element.Category.Id.IntegerValue == -2000500
                       || element.Category.Id.IntegerValue == -2000192); 
        }
        
        private void PrintNumMeshes() =>
            Log.Write($"num_polymeshes {_numPolymeshes}, num_mats {_numMaterials}");
        
        /// <summary>
        /// The settings filter applies first, with "*" or an empty string disabling it. It is a
        /// substring test on the id text, and link instances always pass so their contents can be
        /// reached. After that, an empty selection passes everything and a non-empty one needs an
        /// exact id match.
        /// </summary>
        private bool SelectionTest(ElementId elementId)
        {
            if (!string.IsNullOrEmpty(_dbgObjFilter) && !_dbgObjFilter.StartsWith("*")
                    && !_dbgObjFilter.Contains(elementId.ToString()) 
                    && !(DocumentStack.GetCurrentDocument().GetElement(elementId) is Autodesk.Revit.DB.RevitLinkInstance))
                    {
                Log.WriteOnce("Filter applied!");
                return false;
            }

            if (_selection == null || _selection.Count == 0) return true;

            return _selection.Contains(elementId);
        }

        /// <summary>
        /// Logs how often each BinLevels parameter supplied a value. Calls are compiled only when
        /// DEBUG_LEVEL_STATS is defined.
        /// </summary>
        [Conditional("DEBUG_LEVEL_STATS")]
        private void PrintElementLevelsStats()
        {
            using (ralveto.Utils.LogStopwatch.New("printElementLevelsStats", null, true, false, 10))
            {
                foreach (KeyValuePair<BuiltInParameter, int> kv in  _binLevelsMap)
                {                
                    Log.Write( string.Format("{0,-32} : {1}" , kv.Key, kv.Value) );
                }
            }
        }

        /// <summary>
        /// Logs the element's valued parameters, optionally only those whose name contains the
        /// filter, ignoring case. The render appearance parameter is left out. A value that cannot
        /// be formatted is logged as "???". Calls are compiled only in DEBUG builds.
        /// </summary>
        [Conditional("DEBUG")]
        static void DbgPrintParams(Autodesk.Revit.DB.Element element, string filter)
        {
            Log.Write("");
            foreach (Parameter parameter in element.Parameters)
            {
                if (!parameter.HasValue) continue;
                if (parameter.Definition.Name == "Render Appearance Properties") continue;
                if (filter == null || parameter.Definition.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) != -1)
                    try
                    {
                        Log.Write(parameter.Definition.Name + "= " + parameter.AsValueString());
                    }
                    catch
                    {
                        Log.Write(parameter.Definition.Name + "= ???");
                    }
            }
        }
    }
}
